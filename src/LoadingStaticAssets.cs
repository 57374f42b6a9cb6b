/*
 * Holds an inspector-set list of named assets, which LoadingManager registers as static handles.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Bellanor
{
public class LoadingStaticAssets : MonoBehaviour 
{
	[Serializable]
	public struct AssetEntry
	{
		public string name;
		public UnityEngine.Object asset;
	}

	public List<AssetEntry> assets = new List<AssetEntry>();
}
}
