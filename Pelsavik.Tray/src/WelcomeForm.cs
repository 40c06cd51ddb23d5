/*
 * First-start introduction dialog with a title, an intro text, three numbered steps built from a
 * tuple array, and a footer with the management URL and one confirm button. The rows are placed by
 * a running y coordinate. Adding or removing a step moves the footer, but the client size stays
 * fixed at 500×384, so the footer can end up outside the visible area. The button, Enter and Esc
 * all return DialogResult.OK.
 */
namespace Pelsavik.Tray;
using System.Windows.Forms;

/// <summary>Kurzer, freundlicher Einführungsdialog nach dem ersten Start.</summary>
internal sealed class WelcomeForm : Form
{
    public WelcomeForm(string webUrl)
    {
        Text = "Willkommen bei Pelsavik";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Color.White;
        ClientSize = new Size(500, 384);
        Icon = Assets.AppIcon;

        var title = new Label
        {
            Text = "Willkommen bei Pelsavik!",
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            Bounds = new Rectangle(20, 16, 460, 30)
        };
        var intro = new Label
        {
            Text = "Pelsavik läuft unauffällig im Infobereich der Taskleiste (unten rechts, ggf. unter dem Pfeil ^) und erfasst, woran Sie gerade arbeiten.",
            ForeColor = Color.FromArgb(60, 72, 84),
            Bounds = new Rectangle(20, 50, 460, 40)
        };
        Controls.Add(title);
        Controls.Add(intro);

        // Each tuple is (heading, body); Item1 and Item2 fill the two text labels of a step.
        var bullets = new[]
        {
            ("Projekt und Tätigkeit eingeben",
             "Gleich öffnet sich das Auswahlfenster. Projekt eingeben, Enter, Tätigkeit eingeben, Enter. Neue Namen legt Pelsavik selbst an."),
            ("Ein Klick aufs Symbol wechselt",
             "So starten Sie die nächste Tätigkeit. Rechtsklick: Pause, Beenden und mehr. Farbe: grün läuft, orange Pause, rot nichts gebucht."),
            ("Doppelklick öffnet die Verwaltung",
             "Im Browser: Auswertungen, Tabelle, Zeitkonto, Berichte. Dort unter Einstellungen bitte Sollzeiten, Urlaub und Bundesland prüfen.")
        };

        int y = 98;
        for (int i = 0; i < bullets.Length; i++)
        {
            var num = new Label
            {
                Text = (i + 1).ToString(),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = TrayIcons.Accent,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(20, y + 2, 24, 24)
            };
            var head = new Label
            {
                Text = bullets[i].Item1,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Bounds = new Rectangle(54, y, 426, 22)
            };
            var body = new Label
            {
                Text = bullets[i].Item2,
                ForeColor = Color.FromArgb(60, 72, 84),
                Bounds = new Rectangle(54, y + 22, 426, 44)
            };
            Controls.AddRange(new Control[] { num, head, body });
            // Each step takes 76 pixels: 22 for the heading, 44 for the body and 10 of spacing.
            // Starting at 98, three steps end at y = 98 + 3×76 = 326. That puts the button at
            // 326..360, inside the 384-pixel client height.
            y += 76;
        }

        // Limited to 300 pixels wide so it ends before the button at x=370. A longer URL is cut
        // off rather than overlapping the button.
        var url = new Label
        {
            Text = "Verwaltung: " + webUrl,
            ForeColor = Color.FromArgb(107, 122, 136),
            Bounds = new Rectangle(20, y + 4, 300, 20)
        };
        var ok = new Button
        {
            Text = "Los geht's",
            FlatStyle = FlatStyle.Flat,
            BackColor = TrayIcons.Accent,
            ForeColor = Color.White,
            Bounds = new Rectangle(370, y, 110, 34)
        };
        ok.FlatAppearance.BorderColor = TrayIcons.Accent;
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

        Controls.AddRange(new Control[] { url, ok });
        AcceptButton = ok;
        // Esc presses the same button as Enter, so it also returns DialogResult.OK. Only the
        // title-bar X closes the dialog without OK.
        CancelButton = ok;
    }
}
