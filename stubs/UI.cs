// Stand-in for Unity UI: the scripts only name the namespace.
namespace UnityEngine.UI
{
    internal static class NamespaceMarker
    {
    }
}
