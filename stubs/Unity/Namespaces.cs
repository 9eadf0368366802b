// Stand-in for Unity's Unity.Collections Allocator, plus placeholders so each imported-but-unused namespace exists.
namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Events
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Serialization
{
    internal static class NamespacePlaceholder { }
}

namespace AOT
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.SceneManagement
{
    internal static class NamespacePlaceholder { }
}
