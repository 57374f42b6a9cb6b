// Stand-in for the UnityEngine.SceneManagement, UnityEngine.Assertions and UnityEngine.Serialization
// namespaces: src/ imports them but uses nothing from them, so each holds one small placeholder type
// only so that the namespace exists for `using`.
namespace UnityEngine.SceneManagement
{
	internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Assertions
{
	internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Serialization
{
	internal static class NamespacePlaceholder { }
}
