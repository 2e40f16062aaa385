/*
 * Loads the application list on a background thread when the window loads and adds each entry as a
 * selectable choice. The list is filtered by the search text, and the accept button's label and
 * enabled state track how many choices are selected. Browsing either adds new executables or
 * selects ones already listed. Accepting copies the selection into SelectedExecutables, passes it
 * to SaveSelectionAsync if one is set, and closes with a true result. A storage failure shows an
 * error instead and leaves the dialog open.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorlaVel.Desktop.Localization;
using LorlaVel.Desktop.Services;
using LorlaVel.Desktop.ViewModels;

namespace LorlaVel.Desktop.Views;

// The person chooses applications by name or executable, or browses for one; the chosen executables are
// saved before the dialog closes.
public partial class ApplicationPickerWindow : Window
{
    private readonly ObservableCollection<ApplicationChoice> applications = [];
    /// <summary>
    /// Set by the Closed handler and checked after each await, so no choices are added and no
    /// result is set once the window has closed.
    /// </summary>
    private bool closed;
    private readonly Func<IReadOnlyList<ApplicationInfo>> readApplications;
    internal IReadOnlyList<string> SelectedExecutables { get; private set; } = [];
    internal Func<IReadOnlyList<string>, Task>? SaveSelectionAsync { get; set; }

    public ApplicationPickerWindow() : this(ApplicationReader.Read) { }
    internal ApplicationPickerWindow(Func<IReadOnlyList<ApplicationInfo>> readApplications)
    {
        this.readApplications = readApplications;
        InitializeComponent();
        // Runs before any choice exists, so the button starts disabled with a count of zero.
        UpdateSelectionCount();
        ApplicationsList.ItemsSource = applications;
        // An empty search box matches every item, because Contains with an empty string is true.
        CollectionViewSource.GetDefaultView(applications).Filter = item => item is ApplicationChoice choice
            && (choice.Application.Name.Contains(SearchInput.Text, StringComparison.CurrentCultureIgnoreCase)
                || choice.Application.Executable.Contains(SearchInput.Text, StringComparison.OrdinalIgnoreCase));
        Closed += (_, _) => closed = true;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The await resumes on the UI thread, so adding to the bound collection happens there.
            foreach (var application in await Task.Run(readApplications))
            {
                if (closed) return;
                AddChoice(new ApplicationChoice(application));
            }
            if (!closed) SearchInput.Focus();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        { SearchInput.ToolTip = UiText.Get("BrowseApplication"); }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => CollectionViewSource.GetDefaultView(applications)?.Refresh();

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "*.exe|*.exe", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var path in dialog.FileNames)
        {
            var application = ApplicationReader.Describe(path);
            if (application is null) continue;
            // Executables are matched case-insensitively, so picking an application already in the
            // list selects it instead of adding a duplicate.
            var choice = applications.FirstOrDefault(choice => string.Equals(choice.Application.Executable, application.Executable, StringComparison.OrdinalIgnoreCase));
            if (choice is null) { choice = new ApplicationChoice(application); AddChoice(choice); }
            choice.IsSelected = true;
        }
    }

    private void AddChoice(ApplicationChoice choice)
    {
        // Any property change on a choice recounts the whole selection.
        choice.PropertyChanged += (_, _) => UpdateSelectionCount();
        applications.Add(choice);
        UpdateSelectionCount();
    }

    private void UpdateSelectionCount()
    {
        var count = applications.Count(choice => choice.IsSelected);
        AcceptButton.IsEnabled = count > 0;
        AcceptButton.Content = string.Format(UiText.Get("AddApplicationsCount"), count);
    }

    private async void OnAccept(object sender, RoutedEventArgs e)
    {
        SelectedExecutables = applications.Where(choice => choice.IsSelected).Select(choice => choice.Application.Executable).ToArray();
        if (SelectedExecutables.Count == 0) return;
        // Blocks a second accept while the save is pending; the finally block re-enables it from
        // the current count.
        AcceptButton.IsEnabled = false;
        try
        {
            if (SaveSelectionAsync is not null) await SaveSelectionAsync(SelectedExecutables);
            if (!closed) DialogResult = true;
        }
        catch (Exception ex) when (OperationError.IsStorageFailure(ex)) { SaveError.Text = UiText.Get("SaveFailed"); }
        finally { UpdateSelectionCount(); }
    }
}
