/*
 * Puts an icon in the Windows notification area. Its menu items and double-click pass each request
 * to a callback queued on the WPF dispatcher, so the WinForms event never runs application code
 * itself. The constructor builds the menu and shows the icon at once. SetPaused relabels the pause
 * item and the tooltip, Notify pops a balloon, and Dispose hides the icon before releasing it and
 * the menu.
 */
using System.Windows.Threading;
using LorlaVel.Desktop.Localization;
using WinForms = System.Windows.Forms;

namespace LorlaVel.Desktop.Controllers;

// The notification-area icon: double-click opens the search window; the menu opens, pauses or exits.
internal sealed class TrayController : IDisposable
{
    private readonly WinForms.NotifyIcon icon;
    private readonly WinForms.ContextMenuStrip menu = new();
    /// <summary>
    /// Kept as a field so SetPaused can relabel it between Pause and Resume.
    /// </summary>
    private readonly WinForms.ToolStripMenuItem pause;

    internal TrayController(Dispatcher dispatcher, Action show, Action exit, Action settings, Action togglePause)
    {
        // BeginInvoke queues the action on the WPF thread and returns, so the WinForms handler
        // finishes before the action runs.
        EventHandler Run(Action action) => (_, _) => dispatcher.BeginInvoke(action);
        pause = new WinForms.ToolStripMenuItem(UiText.Get("PauseRecording"), null, Run(togglePause));
        menu.Items.Add(UiText.Get("Open"), null, Run(show));
        menu.Items.Add(UiText.Get("Settings"), null, Run(settings));
        menu.Items.Add(pause);
        menu.Items.Add(UiText.Get("Exit"), null, Run(exit));
        icon = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "LorlaVel",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += Run(show);
    }

    internal void SetPaused(bool paused)
    {
        pause.Text = UiText.Get(paused ? "ResumeRecording" : "PauseRecording");
        // The tooltip gets a Paused suffix only while paused and goes back to the bare name on
        // resume.
        icon.Text = paused ? "LorlaVel · " + UiText.Get("Paused") : "LorlaVel";
    }

    internal void Notify(string message) => icon.ShowBalloonTip(5000, "LorlaVel", message, WinForms.ToolTipIcon.Info);

    public void Dispose()
    {
        // Hiding before disposing takes the icon off the notification area first.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
    }
}
