/*
 * Shows what a TrayContext reports and, until this machine is installed and enrolled, the fields
 * to do so. Toggle hides the window or shows, fills and focuses it. Render copies the context's
 * headline, commitment, categories, diagnostics and error text into labels and places the window
 * at the bottom right of the primary screen. The enroll button passes both text boxes to the
 * context's InstallAndEnrollAsync. The popup keeps no state of its own besides its controls, so
 * changes in the context appear only when Render runs again.
 */
namespace Dravafen.Tray;

/// <summary>
/// The window the tray icon opens: what the service reports, and the fields
/// to install and enroll this machine.
/// </summary>
public sealed class StatusPopup : Form
{
    private readonly TrayContext tray;
    private readonly Label headline = new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly Label commitment = new() { AutoSize = true };
    private readonly Label categories = new() { AutoSize = true };
    private readonly Label diagnostics = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    /// <summary>
    /// A MaximumSize height of 0 leaves the height unlimited, so a long error wraps at the
    /// 320-pixel width of the text boxes instead of widening the window.
    /// </summary>
    private readonly Label error = new() { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(320, 0) };
    private readonly TextBox code = new() { Width = 320 };
    /// <summary>
    /// Starts as the machine name; whatever the user leaves in the box is sent on enroll.
    /// </summary>
    private readonly TextBox deviceName = new() { Width = 320, Text = Environment.MachineName };
    private readonly Button enroll = new() { AutoSize = true };
    private readonly FlowLayoutPanel enrollment = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };

    public StatusPopup(TrayContext tray)
    {
        this.tray = tray;
        Text = "Dravafen";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(8);

        // Sends the boxes' text as it is at the click and does not call Render; the button stays
        // usable until Render next reads tray.Busy.
        enroll.Click += async (_, _) => await tray.InstallAndEnrollAsync(code.Text, deviceName.Text);
        enrollment.Controls.AddRange(new Control[]
        {
            new Label { AutoSize = true, Text = "Enrollment code" }, code,
            new Label { AutoSize = true, Text = "Device name" }, deviceName, enroll,
        });
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        layout.Controls.AddRange(new Control[] { headline, commitment, categories, diagnostics, error, enrollment });
        Controls.Add(layout);

        // Closing only hides the window; the tray stays.
        FormClosing += (_, e) =>
                       {
                           // Only a close by the user is turned into a hide, so shutdown or an
                           // application exit still closes the form.
                           if (e.CloseReason == CloseReason.UserClosing)
                           {
                               e.Cancel = true;
                               Hide();
                           }
                       };
    }

    public void Toggle()
    {
        if (Visible)
        {
            Hide();
            return;
        }
        // Show comes first so that Visible is true when Render runs and the corner placement is
        // applied.
        Show();
        Render();
        Activate();
    }

    public void Render()
    {
        headline.Text = tray.Headline;
        Show(commitment, tray.CommitmentLine);
        Show(categories, tray.CategoriesLine);
        diagnostics.Text = string.Join(Environment.NewLine, tray.Diagnostics);
        Show(error, tray.ErrorText);
        // `is not { Enrolled: true }` is true when Status is null as well as when it is not
        // enrolled, so the fields also show before any status has arrived.
        enrollment.Visible = tray.NeedsInstaller || tray.Status is not { Enrolled: true };
        enroll.Text = tray.NeedsInstaller ? "Install and enroll" : "Enroll";
        // Disabled while the context is busy, so a second click cannot start another install or
        // enrollment.
        enroll.Enabled = !tray.Busy;
        // Kept in the corner above the tray as the content grows and shrinks.
        if (Visible && Screen.PrimaryScreen.WorkingArea is var area)
            Location = new Point(area.Right - Width - 8, area.Bottom - Height - 8);
    }

    /// <summary>
    /// A null text hides the label. An empty string keeps it visible but blank.
    /// </summary>
    private static void Show(Label label, string? text)
    {
        label.Text = text ?? string.Empty;
        label.Visible = text is not null;
    }
}
