/*
 * Dialog for a period of inactivity. It shows the gap's start and end as hours and minutes, the
 * running activity, and three buttons, each mapped to one GapAction. A button click stores its
 * action in Choice, sets DialogResult to OK and closes the form. Closing it any other way leaves
 * Choice at Continue.
 */
using Pelsavik.Core.Services;

namespace Pelsavik.Tray;

/// <summary>Dialog zur Lücke nach Standby/Inaktivität.</summary>
internal sealed class GapForm : Form
{
    /// <summary>
    /// Stays Continue when the dialog is closed without pressing a button.
    /// </summary>
    public GapAction Choice { get; private set; } = GapAction.Continue;

    public GapForm(string activity, DateTime from, DateTime to)
    {
        Text = "Pelsavik – Willkommen zurück";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Color.White;
        ClientSize = new Size(460, 190);
        Icon = Assets.AppIcon;

        Controls.Add(new Label
        {
            Text = $"Der PC war von {from:HH:mm} bis {to:HH:mm} Uhr inaktiv.",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Bounds = new Rectangle(18, 16, 430, 26)
        });
        Controls.Add(new Label
        {
            Text = $"Laufende Tätigkeit: {activity}\nWie soll diese Zeit gebucht werden?",
            ForeColor = Color.FromArgb(60, 72, 84),
            Bounds = new Rectangle(18, 46, 430, 44)
        });

        // The buttons sit side by side with 8-pixel gaps. The first spans 18..158, the second
        // 166..306 and the third 314..442, which leaves an 18-pixel margin in the 460-wide client
        // area.
        var pause = Btn("Als Pause buchen", GapAction.BookAsPause, 18, 140, primary: true);
        Btn($"Um {from:HH:mm} beenden", GapAction.Discard, 166, 140);
        Btn("Mitzählen", GapAction.Continue, 314, 128);
        // Enter triggers "book as pause", the filled primary button.
        AcceptButton = pause;
    }

    /// <summary>
    /// Adds a flat button at the fixed top y=120 with left edge x and width w, and returns it. A
    /// primary button is filled with the accent colour; the others only get a grey border.
    /// </summary>
    private Button Btn(string label, GapAction action, int x, int w, bool primary = false)
    {
        var b = new Button
        {
            Text = label,
            FlatStyle = FlatStyle.Flat,
            Bounds = new Rectangle(x, 120, w, 36)
        };
        if (primary) { b.BackColor = TrayIcons.Accent; b.ForeColor = Color.White; b.FlatAppearance.BorderColor = TrayIcons.Accent; }
        else b.FlatAppearance.BorderColor = Color.FromArgb(210, 216, 222);
        b.Click += (_, _) => { Choice = action; DialogResult = DialogResult.OK; Close(); };
        Controls.Add(b);
        return b;
    }
}
