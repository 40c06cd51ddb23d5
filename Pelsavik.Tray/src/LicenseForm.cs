/*
 * Window that shows the current license state from LicenseService and accepts a pasted license
 * key. ShowStatus rebuilds the two status labels from GetStatus when the form is constructed, on
 * every ShowCentered call and after a successful activation. The activate button is enabled only
 * while the key box holds text. ActivateAsync clears the key, refreshes the status and hides the
 * form on success. When the service throws ArgumentException, it shows the message inline instead.
 * The form is hidden rather than closed, so one instance can be shown again and again.
 */
using Pelsavik.Core.Licensing;
using Pelsavik.Core.Services;

namespace Pelsavik.Tray;

/// <summary>
/// Lizenzstatus und Eingabe des Lizenzschlüssels. Die Zeiterfassung im Tray
/// läuft immer weiter, die Verwaltung im Browser ist ohne Lizenz gesperrt.
/// </summary>
internal sealed class LicenseForm : Form
{
    private readonly LicenseService _licensing;
    private readonly Label _state = new();
    private readonly Label _detail = new();
    private readonly TextBox _key = new();
    private readonly Label _error = new();
    private readonly Button _activate = new();

    public LicenseForm(LicenseService licensing)
    {
        _licensing = licensing;
        Text = "Pelsavik – Lizenz";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Color.White;
        ClientSize = new Size(500, 330);
        Icon = Assets.AppIcon;

        _state.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _state.Bounds = new Rectangle(18, 16, 464, 26);
        _detail.ForeColor = Color.FromArgb(60, 72, 84);
        _detail.Bounds = new Rectangle(18, 46, 464, 58);

        var keyLabel = new Label
        {
            Text = "Lizenzschlüssel (komplett aus der E-Mail einfügen):",
            Bounds = new Rectangle(18, 108, 464, 20)
        };
        _key.Multiline = true;
        _key.ScrollBars = ScrollBars.Vertical;
        _key.Font = new Font("Consolas", 9f);
        _key.Bounds = new Rectangle(18, 130, 464, 100);
        // Any edit clears an earlier error message and recomputes whether activation is possible.
        // A key box holding only whitespace still enables the button.
        _key.TextChanged += (_, _) => { _activate.Enabled = _key.TextLength > 0; _error.Text = ""; };

        _error.ForeColor = Color.FromArgb(185, 28, 28);
        _error.Bounds = new Rectangle(18, 236, 464, 36);

        _activate.Text = "Lizenz aktivieren";
        _activate.Bounds = new Rectangle(232, 280, 140, 34);
        _activate.FlatStyle = FlatStyle.Flat;
        _activate.BackColor = TrayIcons.Accent;
        _activate.ForeColor = Color.White;
        _activate.FlatAppearance.BorderColor = TrayIcons.Accent;
        _activate.Enabled = false;
        _activate.Click += async (_, _) => await ActivateAsync();

        var close = new Button
        {
            Text = "Schließen",
            FlatStyle = FlatStyle.Flat,
            Bounds = new Rectangle(382, 280, 100, 34)
        };
        close.Click += (_, _) => Hide();
        close.FlatAppearance.BorderColor = Color.FromArgb(210, 216, 222);

        Controls.AddRange(new Control[] { _state, _detail, keyLabel, _key, _error, _activate, close });
        CancelButton = close;

        // Fills the labels once, so the status is already correct before the first ShowCentered
        // call.
        ShowStatus();
    }

    /// <summary>Mittig anzeigen und in den Vordergrund holen;
    /// optional mit einer neuen Sperrmeldung.</summary>
    public void ShowCentered(string? reason = null)
    {
        ShowStatus(reason);
        // Recomputed on each call so the window opens on the monitor under the mouse pointer.
        // StartPosition is Manual, so this Location is used as set.
        Location = ScreenCenter.For(Size);
        if (!Visible) Show();
        Activate();
        // Focus goes to the key box so a key can be pasted straight away.
        _key.Focus();
    }

    private void ShowStatus(string? reason = null)
    {
        var s = _licensing.GetStatus();
        switch (s.State)
        {
            case LicenseState.Licensed:
                // The ! relies on GetStatus setting License whenever State is Licensed.
                _state.Text = "Lizenziert für " + s.License!.Name;
                _detail.Text = $"Lizenz-Nr. {s.License.Id}, ausgestellt am {s.License.Issued:dd.MM.yyyy}.\n"
                             + "Vielen Dank, dass Sie Pelsavik nutzen!";
                break;
            case LicenseState.Trial:
                _state.Text = s.Text;
                // The text names the day before TrialEnd as the last fully usable day, so TrialEnd
                // itself counts as the first day without full use.
                _detail.Text = $"Bis zum {s.TrialEnd.AddDays(-1):dd.MM.yyyy} ist Pelsavik voll nutzbar. "
                             + "Danach funktionieren ohne Lizenz nur noch die Zeiterfassung im Tray "
                             + "und die Eingabe der Lizenz.";
                break;
            // Every state other than Licensed and Trial ends up here. Only this branch shows the
            // optional reason passed to ShowCentered, on its own line before the fixed text.
            default:                       // Expired
                _state.Text = "Der Testzeitraum ist abgelaufen";
                _detail.Text = (reason is null ? "" : reason + "\n")
                             + "Die Zeiterfassung im Tray läuft weiter. Verwaltung, Auswertungen "
                             + "und Berichte sind mit einer Lizenz wieder verfügbar.";
                break;
        }
    }

    private async Task ActivateAsync()
    {
        try
        {
            // Disabled while the call runs, so a second click cannot start another activation
            // before the first one finishes.
            _activate.Enabled = false;
            var info = await _licensing.ActivateAsync(_key.Text);
            // Clearing the box raises TextChanged, which disables the button again and empties the
            // error label.
            _key.Clear();
            ShowStatus();
            MessageBox.Show(this, "Vielen Dank! Pelsavik ist jetzt für " + info.Name + " lizenziert.",
                "Pelsavik – Lizenz", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Hide();
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException is treated as a rejected key: its message appears under the key
            // box, and the button is re-enabled if text remains.
            _error.Text = ex.Message;
            _activate.Enabled = _key.TextLength > 0;
        }
    }

    /// <summary>X schließt nicht den Prozess, sondern blendet das Fenster aus.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closing, such as the X or Alt+F4, is turned into Hide. Closes caused
        // by Windows shutdown or Application.Exit go to the base handler so the form can really
        // close.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        else base.OnFormClosing(e);
    }
}
