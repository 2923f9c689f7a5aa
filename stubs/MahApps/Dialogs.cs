// Stand-in for MahApps.Metro: the App imports MahApps.Metro.Controls.Dialogs but calls nothing
// from it; this internal marker only makes the namespace exist.

namespace MahApps.Metro.Controls.Dialogs;

internal static class NamespaceMarker
{
}
