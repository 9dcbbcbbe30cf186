// FiscalSettingsPage.DeviceBinding.cs imports CalneRel.Views.Controls, which declares no type of its own;
// a namespace with no type is not emitted, so this marker keeps the namespace.
namespace CalneRel.Views.Controls;

internal static class NamespaceMarker
{
}
