// Stand-in for REPOLib's namespace REPOLib.Objects: the plug-in names it in a using and uses nothing from it.
namespace REPOLib.Objects;

// A namespace exists only while it declares a type, and a using of a missing namespace does not compile; this marker
// is that type. Nothing uses it.
internal static class NamespaceMarker
{
}
