// Stand-in for the Unity engine (its UI package): the scripts only name the namespace.
namespace UnityEngine.UI
{
    internal static class NamespaceMarker
    {
    }
}
