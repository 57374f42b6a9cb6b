/*
 * Holds the build's version numbers and per-target asset settings as inspector-set fields, and
 * formats the version for different uses. Each full version format pads the build number to five
 * digits. GetTargetSetting finds a target's settings by a linear scan.
 */
namespace Bellanor
{
	using System;

	public class BuildSettings : UnityEngine.MonoBehaviour
	{
		public int				versionMajor			= 0;
		public int				versionMinor			= 0;
		public int				versionBuild			= 0;
		public TextureFormat	textureDefaultFormat	= TextureFormat.PlatformCompressed;
		public bool				textureMipmaps			= false;
		public TargetSetting[]	targetSettings;

		public int				soundDefaultQuality		= 96000;
		public int				soundAmbianceQuality	= 64000;
		public int				soundMusicQuality		= 64000;

		[UnityEngine.HideInInspector]
		public bool				forceEmbedFat			= false;

		[Serializable]
		public enum TextureFormat
		{
			PlatformCompressed,
			Platform16bit,
			PlatformTrueColor,
			DXT5,
		}
		
		[Serializable]
		public class TargetSetting
		{
			public LoadingTarget		target;							///< The target
			public TextureFormat		textureFormat;					///< Default texture format
			public TextureFormat		uiTextureFormat;				///< Default texture format for UI
			public TextureFormat		itemTextureFormat;				///< Default texture format for Item
			public bool					embedAllBundles			= true;	///< max embed size not applicable
			public int					maxEmbedSize;					///< max size for embedded assets
			public bool					supportBundlesUpdate	= true;	///< Allow bundles to be updated
		}

		class JsonVersion
		{
			public long major;
			public long minor;
			public long build;
		}

		public string GetVersion()
		{
			// Example: 1, 2 and 37 give v1.2.00037; build numbers of more than five digits are
			// printed in full.
			return string.Format("v{0}.{1}.{2:D5}", this.versionMajor, this.versionMinor, this.versionBuild);
		}

		public string GetGoogleVersion()
		{
			// Same as GetVersion with dots replaced by dashes, for example v1-2-00037.
			return string.Format("v{0}.{1}.{2:D5}", this.versionMajor, this.versionMinor, this.versionBuild).Replace('.', '-');
		}
		
		public string GetPlayerVersion()
		{
            // Same digits without the v prefix, for example 1.2.00037.
            return string.Format("{0}.{1}.{2:D5}", this.versionMajor, this.versionMinor, this.versionBuild);
		}

		public string GetShortPlayerVersion()
		{
			return string.Format("{0}.{1}", this.versionMajor, this.versionMinor);
		}
		
		public bool IsDevVersion()
		{
			return this.versionBuild == 0;
		}

		public bool IsSupportBundleUpdate(LoadingTarget target)
		{
			// forceEmbedFat overrides every target. Otherwise the target's own flag decides, which
			// requires a setting for that target to exist.
			if (forceEmbedFat)
			{
				return false;
			}

			return GetTargetSetting(target).supportBundlesUpdate;
		}

		public TargetSetting GetTargetSetting(LoadingTarget target)
		{
			// Returns the first entry matching the target, so later duplicates are ignored; null
			// when none matches.
			foreach (var setting in this.targetSettings)
			{
				if (setting.target == target)
				{
					return setting;
				}
			}
			return null;
		}
	}
}
