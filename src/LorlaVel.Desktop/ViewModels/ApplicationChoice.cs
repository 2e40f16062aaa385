/*
 * Wraps one ApplicationInfo with an observable selection flag that a bound command flips.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.ViewModels;

internal sealed partial class ApplicationChoice : ObservableObject
{
    public ApplicationChoice(ApplicationInfo application)
    {
        Application = application;
    }

    public ApplicationInfo Application { get; }

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// The generated ToggleCommand flips IsSelected, and the generated property raises the change
    /// notification.
    /// </summary>
    [RelayCommand]
    private void Toggle()
    {
        IsSelected = !IsSelected;
    }
}
