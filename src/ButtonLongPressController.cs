/*
 * Turns a button into a source of onTick calls. A normal click fires one tick. While the required
 * LongPress component reports a long press, Update fires ticks at unitPerSeconds per second. When
 * the long press starts, the click listener is removed, so during the hold only Update produces
 * ticks. When it ends, the listener is added back and both timers are reset.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  [RequireComponent(typeof(LongPress))]
  [ExecuteInEditMode]
  public class ButtonLongPressController : ButtonController
  {
    public Action onTick;

    /// <summary>
    /// Ticks per second while holding; at 4, one tick is due every 0.25 seconds.
    /// </summary>
    public float unitPerSeconds = 1f;
    private float _timer;
    private float _lastTimer;

    private LongPress _longPress;

    protected override void Awake()
    {
      base.Awake();

      _longPress = GetComponent<LongPress>();
    }

    protected override void Start()
    {
      base.Start();

      onClick.AddListener(OnLongPressClick);
      _longPress.onLongPressStart += OnStartLongPress;
      _longPress.onLongPressEnd += OnEndLongPress;
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      onClick.RemoveListener(OnLongPressClick);
      _longPress.onLongPressStart -= OnStartLongPress;
      _longPress.onLongPressEnd -= OnEndLongPress;
    }

    private void OnLongPressClick()
    {
      Utils.Fire(onTick);
    }

    private void OnStartLongPress()
    {
      // Detaches the click tick for the duration of the hold; OnEndLongPress reattaches it.
      onClick.RemoveListener(OnLongPressClick);
    }

    private void OnEndLongPress()
    {
      _timer = 0f;
      _lastTimer = 0f;
      onClick.AddListener(OnLongPressClick);
    }

    private void Update()
    {
      if (_longPress.isLongPressing)
      {
        _timer += Time.deltaTime;

        float secondsPerUnit = (1f / unitPerSeconds);
        // Ticks owed since the last fired one. Convert.ToInt64 rounds to the nearest whole number
        // rather than truncating, so 0.6 s at 0.25 s per tick gives 2, but 0.65 s gives 3.
        var ticks = Convert.ToInt64((_timer - _lastTimer) / secondsPerUnit);

        for (var i = 0; i < ticks; i++)
        {
          Utils.Fire(onTick);
        }

        if (ticks > 0)
        {
          // Advances only by whole ticks, so the leftover fraction carries into later frames;
          // after 2 ticks at 0.25 s, _lastTimer moves by 0.5.
          _lastTimer += ticks * secondsPerUnit;
        }
      }
    }
  }
}
