// Stand-in for Lumen.UI: the namespaces Lumen.UI.Dialogs, Lumen.UI.Primitives and Lumen.UI.Theming, which the app
// imports but takes nothing from; a namespace exists only through a type in it.
namespace Lumen.UI.Dialogs { internal static class NamespaceMarker { } }
namespace Lumen.UI.Primitives { internal static class NamespaceMarker { } }
namespace Lumen.UI.Theming { internal static class NamespaceMarker { } }
