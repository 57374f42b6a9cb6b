/*
 * One line of the on-screen message panel that slides upward and fades out. SetText places and
 * colours the line and starts its timer. MoveUp raises its target by one line height. Update moves
 * the line up toward that target and fades it once the timer runs out.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


namespace Bellanor
{
	public class InfoLine : MonoBehaviour {

		const float LINE_HEIGHT = 30;
		RectTransform _rectransform;
		Animation _anim;
		TextMeshProUGUI _tmPro;
		/// <summary>
		/// Negative infinity keeps the line still until SetText gives it a target.
		/// </summary>
		float _targetY = float.NegativeInfinity;
		float speed = 115;
		float _timeToFade = float.PositiveInfinity;
		float _currentAlpha = 1;


		void Start () 
		{
			_rectransform = gameObject.GetComponent<RectTransform>();
			_tmPro = gameObject.GetComponent<TextMeshProUGUI>();
			_anim = gameObject.GetComponent<Animation>();
		}

		void Update () 
		{
			if(_rectransform.anchoredPosition.y < _targetY)
			{
				float deltaY = speed * Time.deltaTime;
				_rectransform.anchoredPosition = new Vector2(_rectransform.anchoredPosition.x, _rectransform.anchoredPosition.y + deltaY);
			}

			_timeToFade -= Time.deltaTime;
			if(_timeToFade < 0)
			{
				// Alpha falls by one per second, so a full line fades in about a second. Below
				// zero the text is cleared and the timer reset to infinity so fading stops.
				_currentAlpha -= Time.deltaTime;

				if(_currentAlpha < 0)
				{
					_tmPro.text = string.Empty;
					_currentAlpha = 0;
					_timeToFade = float.PositiveInfinity;
				}
				_tmPro.color = new Color(_tmPro.color.r,_tmPro.color.g, _tmPro.color.b, _currentAlpha);

			}
		}

		public void SetText(string text, int position, float time, InfoPanel.MessageType type)
		{
			_tmPro.text = text;
			switch(type)
			{
			case InfoPanel.MessageType.Info:
				_tmPro.color = Color.yellow;
				break;
			case InfoPanel.MessageType.Error:
				_tmPro.color = Color.red;
				break;
			}
			_timeToFade = time;
			// The slot number times −30 gives the start height; slot 4 starts at y = −120.
			_rectransform.anchoredPosition = new Vector2(0, position * -LINE_HEIGHT);

			_anim.Play("InfoPanelLineIn");
			_tmPro.color = new Color(_tmPro.color.r,_tmPro.color.g, _tmPro.color.b, 1f);

			_targetY = _rectransform.anchoredPosition.y;
			_currentAlpha = 1;
		}


		public void MoveUp()
		{
			_targetY += LINE_HEIGHT;
		}
	}
}
