/*
 * Wraps the TextMeshProUGUI on the same GameObject, letting callers set text, force a mesh rebuild
 * or swap the font material by name from materialsInfo. Every entry point calls Init lazily, so
 * these calls work before Start. Init fetches the component and builds the name lookup once.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Bellanor
{
  public class TextMeshProControl : Control
  {
    [System.Serializable]
    public struct MaterialInfo
    {
      public Material mat;
      public string name;
    }

    private bool _hasBeenInit;
    private Dictionary<string, MaterialInfo> _dict = new Dictionary<string, MaterialInfo>();
    private TextMeshProUGUI _textMeshPro;

    public MaterialInfo[] materialsInfo;

    public string text
    {
      get
      {
        // Lazily initialised, like the setter.
        if (!_hasBeenInit)
        {
          Init();
        }

        return _textMeshPro.text;
      }
      set
      {
        if (!_hasBeenInit)
        {
          Init();
        }

        _textMeshPro.text = value;
      }
    }

    public void ForceMeshUpdate()
    {
      if (!_hasBeenInit)
      {
        Init();
      }

      _textMeshPro.ForceMeshUpdate();
    }

    public void SetMaterial(string name)
    {
      if (!_hasBeenInit)
      {
        Init();
      }

      // An unknown name throws KeyNotFoundException from the dictionary indexer.
      _textMeshPro.fontSharedMaterial = _dict[name].mat;
    }

    protected override void Start()
    {
      base.Start();
    }

    private void Init()
    {
      if (!_hasBeenInit)
      {
        // The flag is set before the loop, so Init never runs twice even if the loop below throws.
        _hasBeenInit = true;
        _textMeshPro = GetComponent<TextMeshProUGUI>();

        foreach (var item in materialsInfo)
        {
          // A duplicate name in materialsInfo makes Add throw, leaving the lookup partly filled
          // with no retry.
          _dict.Add(item.name, item);
        }
      }
    }
  }
}
