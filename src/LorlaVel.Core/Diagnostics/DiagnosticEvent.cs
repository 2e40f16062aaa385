/*
 * Lists diagnostic events for application lifecycle, windows, clipboard, storage, vault, settings
 * and feedback outcomes. Values follow declaration order from zero, so inserting a member
 * renumbers every one after it.
 */
namespace LorlaVel.Core.Diagnostics;

public enum DiagnosticEvent
{
    /// <summary>
    /// Being zero, this is the enum's default value.
    /// </summary>
    ApplicationStarted,
    ApplicationStopped,
    WindowOpened,
    WindowHidden,
    CaptureFailed,
    StorageFailed,
    ClipboardWriteFailed,
    PasteFallback,
    VaultFailed,
    UnhandledFailure,
    ClipboardBusy,
    ClipboardSourceUnavailable,
    ClipboardContentRejected,
    ClipboardReadFailed,
    ClipboardListenerStopped,
    SettingsSaved,
    FeedbackPreviewRequested,
    FeedbackDisabled,
    FeedbackSuppressedByFullscreen,
    FeedbackReducedByPreference,
    FeedbackReducedByWindows,
    FeedbackMicro,
    FeedbackSlide,
    FeedbackStack,
    FeedbackHanger,
    FeedbackStatic,
    OperationFailed
}
