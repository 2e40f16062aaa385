/*
 * Mirrors the stored AppSettings into bindable properties for a settings window and writes each
 * edit back as its own save. The constructor copies a snapshot from getCurrentSettings. Each
 * generated property-change hook then calls QueueChange with two delegates: one turns old settings
 * into new settings, and one copies stored values back onto the property. PersistChangeAsync runs
 * those saves one at a time under saveLock. When a save fails and no newer edit to the same
 * property is queued, it rolls the property back to the stored value. Callers can await
 * WaitForPendingSavesAsync to let queued saves finish.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorlaVel.Core.Settings;
using LorlaVel.Desktop.Localization;

namespace LorlaVel.Desktop.ViewModels;

internal sealed partial class SettingsViewModel : ObservableObject
{
    private readonly Func<AppSettings> getCurrentSettings;
    /// <summary>
    /// Receives a transform from the old settings to the new settings. Any exception it throws is
    /// treated as a failed save.
    /// </summary>
    private readonly Func<Func<AppSettings, AppSettings>, Task> saveSettings;
    private readonly Action<string> previewFeedback;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VaultStatus), nameof(VaultActionLabel))]
    private bool vaultExists;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VaultStatus), nameof(VaultActionLabel))]
    private bool vaultIsUnlocked;

    /// <summary>
    /// When no vault exists this reads "VaultNotSet". Otherwise VaultIsUnlocked picks open or
    /// locked. The NotifyPropertyChangedFor attributes on both fields raise change notices for this
    /// and VaultActionLabel.
    /// </summary>
    public string VaultStatus => UiText.Get(!VaultExists
        ? "VaultNotSet"
        : VaultIsUnlocked
            ? "VaultOpen"
            : "VaultLocked");

    public string VaultActionLabel => UiText.Get(!VaultExists
        ? "CreateVault"
        : VaultIsUnlocked
            ? "Lock"
            : "Unlock");

    [ObservableProperty] private string language;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool feedbackEnabled;
    [ObservableProperty] private bool historyEnabled;
    [ObservableProperty]
    private string feedbackStyle;
    [ObservableProperty]
    private string frequentEffect;
    internal bool ReduceMotion => getCurrentSettings().ReduceMotion;
    /// <summary>
    /// Rebuilt on each read, so the labels come from UiText at the time of the read.
    /// </summary>
    public IReadOnlyList<string> PageLabels => new[] { "General", "Feedback", "History", "Vault", "Support" }
        .Select(UiText.Get)
        .ToArray();
    internal event Action<string>? FrequentEffectSaved;
    public IReadOnlyList<KeyValuePair<string, string>> FrequentEffectChoices => FrequentEffects.Supported
        .Select(key => new KeyValuePair<string, string>(key, UiText.Get("FrequentEffect_" + key)))
        .ToArray();
    /// <summary>
    /// Empty only when client-area animation is on, high contrast is off and the stored
    /// ReduceMotion is off. Nothing here watches SystemParameters, so RefreshMotionNotice must be
    /// called to re-evaluate.
    /// </summary>
    public string FrequentMotionNotice => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast && !ReduceMotion
        ? ""
        : UiText.Get("FrequentMotionReduced");

    internal void RefreshMotionNotice()
    {
        OnPropertyChanged(nameof(FrequentMotionNotice));
    }
    [ObservableProperty] private bool clearPrivateClipboard;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExcludedApplications))]
    private string exclusions;
    [ObservableProperty] private string hotkey;
    /// <summary>
    /// True only while a failed save restores a property. The change hook that the restore triggers
    /// then returns early in QueueChange and does not queue another save.
    /// </summary>
    private bool restoring;
    /// <summary>
    /// Splits on CR and LF, trims entries, drops blank lines and removes case-insensitive
    /// duplicates, keeping the first spelling. For example, "Foo\r\n foo \r\n\r\nBar" gives Foo and
    /// Bar.
    /// </summary>
    public IReadOnlyList<string> ExcludedApplications => Exclusions
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    [RelayCommand]
    private void RemoveExcludedApplication(string application)
    {
        // Assigning Exclusions fires OnExclusionsChanged, so removing an entry queues a save.
        // Remaining entries are rejoined in their deduplicated form.
        Exclusions = string.Join(Environment.NewLine, ExcludedApplications
            .Where(item => !string.Equals(item, application, StringComparison.OrdinalIgnoreCase)));
    }

    internal void AddExclusions(IEnumerable<string> applications)
    {
        // Bare names lose a trailing ".exe", so "notepad.exe" and "Notepad" collapse into one
        // entry. Rooted paths keep their extension. Existing entries come first, so their spelling
        // wins over duplicates.
        Exclusions = string.Join(Environment.NewLine, ExcludedApplications.Concat(applications)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Select(item => Path.IsPathRooted(item) || !item.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? item : item[..^4])
            .DistinctBy(item => item, StringComparer.OrdinalIgnoreCase));
    }
    public IReadOnlyList<LanguageChoice> Languages => UiLanguages.Choices
        .Select(choice => choice.Code == LanguageCodes.System ? choice with { Name = UiText.Get("System") } : choice)
        .ToList();
    public IReadOnlyList<FeedbackChoice> FeedbackChoices => FeedbackStyles.Supported
        .Select(key => {
            // A supported style with no mapped name throws when this list is read.
            var name = key switch {
                FeedbackStyles.Micro => "Micro",
                FeedbackStyles.Slide => "Slide",
                FeedbackStyles.Stack => "Stack",
                FeedbackStyles.Hanger => "Hanger",
                FeedbackStyles.None => "None",
                _ => throw new InvalidOperationException("Missing feedback display name."),
            };
            // The description key is the name plus "Desc", for example "MicroDesc".
            return new FeedbackChoice(key, UiText.Get(name), UiText.Get(name + "Desc"));
        })
        .ToArray();

    /// <summary>
    /// Single slot, so only one PersistChangeAsync calls saveSettings at a time.
    /// </summary>
    private readonly SemaphoreSlim saveLock = new(1, 1);
    [ObservableProperty] private string frequentEffectStatus = "";
    [ObservableProperty] private string feedbackStatus = "";
    [ObservableProperty]
    private string status = "";
    [ObservableProperty]
    private string storageSummary = UiText.Get("Loading");

    /// <summary>
    /// Latest revision queued for each property. A finishing save compares its own number with this
    /// to learn whether it is still the newest edit.
    /// </summary>
    private readonly Dictionary<string, int> revisions = [];
    /// <summary>
    /// A property is added on any failure and removed when its newest revision saves. While it is
    /// listed, a success does not raise FrequentEffectSaved.
    /// </summary>
    private readonly HashSet<string> failedFields = [];
    /// <summary>
    /// Replaced on every QueueChange. Holds only the most recently queued save.
    /// </summary>
    internal Task PendingSave { get; private set; } = Task.CompletedTask;

    internal SettingsViewModel(
        Func<AppSettings> getCurrentSettings,
        Func<Func<AppSettings, AppSettings>, Task> saveSettings,
        Action<string> previewFeedback)
    {
        this.getCurrentSettings = getCurrentSettings;
        this.saveSettings = saveSettings;
        this.previewFeedback = previewFeedback;
        // Assigns backing fields rather than properties, so the change hooks do not fire and
        // construction queues no save.
        var settings = getCurrentSettings();
        language = settings.Language;
        startWithWindows = settings.StartWithWindows;
        feedbackEnabled = settings.FeedbackEnabled;
        historyEnabled = settings.HistoryEnabled;
        feedbackStyle = settings.FeedbackStyle;
        frequentEffect = settings.FrequentEffect;
        clearPrivateClipboard = settings.ClearPrivateClipboard;
        exclusions = string.Join(Environment.NewLine, settings.ExcludedApplications);
        // The stored hotkey is a modifier bitmask plus a Win32 virtual-key code. Both are
        // converted to WPF types and formatted by KeyGestureConverter.
        var modifiers = (ModifierKeys)settings.HotkeyModifiers;
        var key = KeyInterop.KeyFromVirtualKey((int)settings.HotkeyKey);
        hotkey = new KeyGestureConverter().ConvertToString(new KeyGesture(key, modifiers));
    }

    /// <summary>
    /// Describes only the latest outcome. Any failure sets it, and a success of the newest revision
    /// clears it.
    /// </summary>
    internal bool HasSaveError { get; private set; }

    /// <summary>
    /// Each hook pairs a transform with a restore action. On rollback, the restore action reads the
    /// stored value back into the property.
    /// </summary>
    partial void OnLanguageChanged(string value) => QueueChange(nameof(Language),
        settings => settings with { Language = value },
        settings => Language = settings.Language);

    partial void OnStartWithWindowsChanged(bool value) => QueueChange(nameof(StartWithWindows),
        settings => settings with { StartWithWindows = value },
        settings => StartWithWindows = settings.StartWithWindows);

    partial void OnFeedbackEnabledChanged(bool value) => QueueChange(nameof(FeedbackEnabled),
        settings => settings with { FeedbackEnabled = value },
        settings => FeedbackEnabled = settings.FeedbackEnabled);

    partial void OnHistoryEnabledChanged(bool value) => QueueChange(nameof(HistoryEnabled),
        settings => settings with { HistoryEnabled = value },
        settings => HistoryEnabled = settings.HistoryEnabled);

    partial void OnFeedbackStyleChanged(string value) => QueueChange(nameof(FeedbackStyle),
        settings => settings with { FeedbackStyle = value },
        settings => FeedbackStyle = settings.FeedbackStyle);

    partial void OnFrequentEffectChanged(string value) => QueueChange(nameof(FrequentEffect),
        settings => settings with { FrequentEffect = value },
        settings => FrequentEffect = settings.FrequentEffect);

    partial void OnClearPrivateClipboardChanged(bool value) => QueueChange(nameof(ClearPrivateClipboard),
        settings => settings with { ClearPrivateClipboard = value },
        settings => ClearPrivateClipboard = settings.ClearPrivateClipboard);

    /// <summary>
    /// Unlike ExcludedApplications, this split does not remove duplicates.
    /// </summary>
    partial void OnExclusionsChanged(string value) => QueueChange(nameof(Exclusions),
        settings => settings with { ExcludedApplications = value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) },
        settings => Exclusions = string.Join(Environment.NewLine, settings.ExcludedApplications));

    partial void OnHotkeyChanged(string value) => QueueChange(nameof(Hotkey),
        settings =>
        {
            // Parsing happens inside the transform handed to saveSettings. Rejected text therefore
            // raises InvalidDataException wherever saveSettings applies the transform, not in this
            // hook.
            var gesture = ParseHotkey(value);
            return settings with
            {
                HotkeyModifiers = (uint)gesture.Modifiers,
                HotkeyKey = (uint)KeyInterop.VirtualKeyFromKey(gesture.Key),
            };
        },
        settings => Hotkey = new KeyGestureConverter().ConvertToString(new KeyGesture(
            KeyInterop.KeyFromVirtualKey((int)settings.HotkeyKey),
            (ModifierKeys)settings.HotkeyModifiers)));

    private void QueueChange(string property, Func<AppSettings, AppSettings> change, Action<AppSettings> restore)
    {
        if (restoring)
            return;
        // Clears the old status message so a stale failure text does not stay visible during a new
        // edit.
        if (property == nameof(FeedbackStyle) || property == nameof(FeedbackEnabled))
            FeedbackStatus = "";
        if (property == nameof(FrequentEffect))
            FrequentEffectStatus = "";
        // The first Hotkey edit gets revision 1, and a second edit before that save finishes gets
        // revision 2. Save 1 then neither reports success nor rolls back.
        var revision = revisions.GetValueOrDefault(property) + 1;
        revisions[property] = revision;
        // Not awaited here. The task is kept so WaitForPendingSavesAsync can observe it.
        PendingSave = PersistChangeAsync(property, revision, change, restore);
    }

    private async Task PersistChangeAsync(string property, int revision, Func<AppSettings, AppSettings> change, Action<AppSettings> restore)
    {
        await saveLock.WaitAsync();
        Status = UiText.Get("Saving");
        try
        {
            await saveSettings(change);
            // An older revision finishing leaves Status at "Saving" until the newest save for that
            // property completes.
            if (revisions.GetValueOrDefault(property) == revision)
            {
                if ((property == nameof(FrequentEffect) || property == nameof(FeedbackStyle)) && !failedFields.Contains(property))
                    FrequentEffectSaved?.Invoke(FrequentEffect);
                failedFields.Remove(property);
                Status = UiText.Get("Saved");
                HasSaveError = false;
            }
        }
        catch (Exception ex)
        {
            HasSaveError = true;
            failedFields.Add(property);
            // A Win32Exception while saving the hotkey gets its own message. Every other failure
            // shows the generic save error.
            Status = ex is Win32Exception && property == nameof(Hotkey)
                ? UiText.Get("HotkeyUnavailable")
                : UiText.Get("SaveError");
            // Rollback happens only when no newer edit to this property is queued, so a value
            // entered later is not overwritten.
            if (revisions.GetValueOrDefault(property) == revision)
            {
                restoring = true;
                try
                {
                    // Reads settings at rollback time, so the property shows what is stored now,
                    // including any saves that have already succeeded.
                    restore(getCurrentSettings());
                }
                finally
                {
                    restoring = false;
                }
            }
            // The failure text is not set when the status already contains the saved-now text.
            if ((property == nameof(FrequentEffect) || property == nameof(FeedbackStyle)) && !FrequentEffectStatus.Contains(UiText.Get("FrequentEffectSavedNow"), StringComparison.Ordinal))
                FrequentEffectStatus = UiText.Get("FrequentEffectFailed");
            if ((property == nameof(FeedbackStyle) || property == nameof(FeedbackEnabled)) && !FeedbackStatus.Contains(UiText.Get("FeedbackSavedNow"), StringComparison.Ordinal))
                FeedbackStatus = UiText.Get("FeedbackFailed");
            // ReduceMotion is read from stored settings, so the notice is re-evaluated after a
            // failed save.
            OnPropertyChanged(nameof(FrequentMotionNotice));
        }
        finally
        {
            // Runs even if restore throws, so later saves are not left waiting on the lock.
            saveLock.Release();
        }
    }

    internal async Task WaitForPendingSavesAsync()
    {
        // Awaiting can let new edits replace PendingSave. The loop ends only when the task just
        // awaited is still the latest one.
        Task pending;
        do
        {
            pending = PendingSave;
            await pending;
        } while (!ReferenceEquals(pending, PendingSave));
    }

    /// <summary>
    /// Turns parse failures and rejected gestures into a single exception type,
    /// InvalidDataException.
    /// </summary>
    private static KeyGesture ParseHotkey(string value)
    {
        try
        {
            if (new KeyGestureConverter().ConvertFromString(value) is not KeyGesture gesture)
                throw new InvalidDataException("Invalid hotkey.");
            if (!IsUsableHotkey(gesture))
                throw new InvalidDataException("Invalid hotkey.");
            return gesture;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            throw new InvalidDataException("Invalid hotkey.", ex);
        }
    }

    /// <summary>
    /// Needs a key and at least one modifier, and refuses the Windows modifier. "K" alone and
    /// "Win+K" are rejected, while "Ctrl+K" passes.
    /// </summary>
    private static bool IsUsableHotkey(KeyGesture gesture)
    {
        if (gesture.Key == Key.None)                                   return false;
        if (gesture.Modifiers == ModifierKeys.None)                    return false;
        return !gesture.Modifiers.HasFlag(ModifierKeys.Windows);
    }

    [RelayCommand]
    private void Preview(string style)
    {
        // Passes the style key to the preview callback without changing or saving settings.
        previewFeedback(style);
    }
}
