// Stand-in for the namespaces that src/ files import with `using` but that nothing provides and nothing uses. A namespace with no type
// does not reach the compiled assembly, so each holds one internal marker type and nothing else.

namespace JsonFx.Json
{
	// JsonFx: imported, unused.
	internal static class NamespaceMarker { }
}

namespace JsonFx.Serialization
{
	// JsonFx: imported, unused.
	internal static class NamespaceMarker { }
}

namespace JsonFx.Serialization.Resolvers
{
	// JsonFx: imported, unused.
	internal static class NamespaceMarker { }
}

namespace SimpleJSON
{
	// SimpleJSON: imported, unused.
	internal static class NamespaceMarker { }
}

namespace I2.Loc
{
	// I2 Localization: imported, unused.
	internal static class NamespaceMarker { }
}

namespace Fabric.Answers
{
	// Fabric Answers: imported, unused.
	internal static class NamespaceMarker { }
}

namespace Lorsalio.Analytics
{
	// Lorsalio.Analytics: imported, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.Logic
{
	// Imported by ItemLevelUpEvent.cs, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.Net
{
	// Imported by RouletteLevelData.cs and RouletteStreakData.cs, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.Shared
{
	// Imported by ModuleData.cs, RouletteLevelData.cs and RouletteStreakData.cs, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.TD
{
	// Imported by Module.cs, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.BitFab.Networking
{
	// Imported by the module card/filter controls, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.BitFab.Requests
{
	// Imported by the module card/filter controls, unused.
	internal static class NamespaceMarker { }
}

namespace Bellanor.BitFab.Responses
{
	// Imported by the module card/filter controls, unused.
	internal static class NamespaceMarker { }
}

namespace BellaNor.Shared.Common.Utils
{
	// Imported by GetUserInfoEvent.cs and OpenChestEvent.cs, unused.
	internal static class NamespaceMarker { }
}

namespace Common
{
	// Imported by LoginNotificationTextControl.cs, unused.
	internal static class NamespaceMarker { }
}

namespace NetData
{
	// Imported by NavigationControl.cs, unused.
	internal static class NamespaceMarker { }
}

namespace Source.Object.Logic.Component
{
	// Imported by GameModule.cs, unused.
	internal static class NamespaceMarker { }
}
