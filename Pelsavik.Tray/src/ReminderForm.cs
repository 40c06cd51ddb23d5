/*
 * Single window that stacks one row per due reminder; each row has a close button and a snooze
 * button that call ReminderService. The set _shown mirrors the rows in the list, keyed by reminder
 * id, so Add ignores a reminder already on screen and IsShowing lets callers check first. Add only
 * builds rows and resizes the window; showing the window is left to the caller. Removing a row
 * updates the set, disposes the row, and then either resizes and recentres the window or hides it
 * when the list is empty.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tray;

/// <summary>Mittig auf dem Bildschirm bleibender, moderater Erinnerungshinweis; stört nicht,
/// erlischt nur bei Schließen/Wiedervorlage. Mehrere Erinnerungen = mehrere Zeilen.</summary>
internal sealed class ReminderForm : Form
{
    private readonly ReminderService _reminders;
    private readonly FlowLayoutPanel _list = new();
    private readonly HashSet<Guid> _shown = [];
    /// <summary>One title font for every row; a label does not dispose the font it is given.</summary>
    private static readonly Font TitleFont = new("Segoe UI", 11f, FontStyle.Bold);

    public ReminderForm(ReminderService reminders)
    {
        _reminders = reminders;
        Text = "Pelsavik – Erinnerung";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Color.White;
        ClientSize = new Size(420, 120);
        Icon = Assets.AppIcon;

        _list.Dock = DockStyle.Fill;
        _list.FlowDirection = FlowDirection.TopDown;
        _list.WrapContents = false;
        _list.AutoScroll = true;
        _list.Padding = new Padding(12);
        Controls.Add(_list);
    }

    public bool IsShowing(Guid id) => _shown.Contains(id);

    public void Add(Reminder r)
    {
        if (!_shown.Add(r.Id)) return;

        // Tag holds the reminder id on the row panel.
        var row = new Panel { Width = 390, Height = 84, Margin = new Padding(0, 0, 0, 8), Tag = r.Id };
        var title = new Label
        {
            Text = r.Text,
            Font = TitleFont,
            AutoSize = false,
            Bounds = new Rectangle(0, 0, 390, 26)
        };
        // The time shown is the moment the row is added, not a due time read from the reminder.
        var due = new Label
        {
            Text = "fällig seit " + DateTime.Now.ToString("HH:mm") + " Uhr",
            ForeColor = Color.FromArgb(107, 122, 136),
            Bounds = new Rectangle(0, 26, 390, 20)
        };
        var ok = new Button
        {
            Text = "Schließen",
            FlatStyle = FlatStyle.Flat,
            BackColor = TrayIcons.Accent,
            ForeColor = Color.White,
            Bounds = new Rectangle(290, 50, 100, 30)
        };
        ok.FlatAppearance.BorderColor = TrayIcons.Accent;
        var later = new Button
        {
            Text = $"In {r.RepeatMinutes} Min. erneut",
            FlatStyle = FlatStyle.Flat,
            Bounds = new Rectangle(140, 50, 140, 30)
        };
        later.FlatAppearance.BorderColor = Color.FromArgb(210, 216, 222);

        // Each service call is awaited before the row is removed. Until it completes, the row and
        // its id stay in place.
        ok.Click += async (_, _) => { await _reminders.AcknowledgeAsync(r.Id); Remove(row, r.Id); };
        later.Click += async (_, _) => { await _reminders.SnoozeAsync(r.Id); Remove(row, r.Id); };

        row.Controls.AddRange(new Control[] { title, due, later, ok });
        _list.Controls.Add(row);
        Relayout();
    }

    private void Remove(Control row, Guid id)
    {
        _shown.Remove(id);
        _list.Controls.Remove(row);
        row.Dispose();
        // The form is hidden, not closed, when the last row goes, so the same instance can take
        // later reminders.
        if (_list.Controls.Count == 0) Hide();
        else Relayout();
    }

    private void Relayout()
    {
        const int Gap = 8;
        var rowH = 84 + Gap;
        // Height = vertical padding (12+12=24) + rows × 92. Two rows give 24+184=208 and five give
        // 484. Six would give 576, so the height is capped at 500 and the panel scrolls.
        ClientSize = new Size(420, Math.Min(500, _list.Padding.Vertical + _list.Controls.Count * rowH));
        Location = ScreenCenter.For(Size);
    }

    /// <summary>X schließt nicht den Prozess, sondern blendet die Erinnerungen
    /// aus; zur Wiedervorlage.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // The title-bar X snoozes every visible reminder. The snoozes are started without
            // awaiting, and the form is emptied at once regardless of their outcome.
            foreach (var id in _shown.ToList()) _ = _reminders.SnoozeAsync(id);
            _shown.Clear();
            // The rows are disposed with their labels and buttons, not only taken out of the list.
            foreach (var row in _list.Controls.Cast<Control>().ToList()) row.Dispose();
            _list.Controls.Clear();
            Hide();
        }
        else base.OnFormClosing(e);
    }
}
