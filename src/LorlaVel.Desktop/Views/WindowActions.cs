/*
 * Names the requests the search and settings windows raise for controllers.
 */
namespace LorlaVel.Desktop.Views;

internal enum SearchAction { Copy, Paste, ExcludeSource, Rename, Delete, Details, MovePrivate, Vault }

internal enum SettingsAction { ClearHistory, NewPrivate, Vault, ChangePassword, ExportSupport, OpenSupportWebsite, ReturnToHistory }
