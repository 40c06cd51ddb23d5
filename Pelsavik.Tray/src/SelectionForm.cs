/*
 * Shows a dialog for starting or switching the tracked activity, opened with ShowSelectionAsync.
 * That method reloads the running entry, projects, activities and recent pairs from the two
 * services, then positions the window and focuses the project field. Enter in the project field
 * moves to the activity field. Enter in the activity or note field, the start button, a
 * double-click or Enter in the recent list, and Alt+1 to Alt+9 all end in StartAsync. StartAsync
 * validates the input, calls TrackingService.StartAsync and hides the window. The window is hidden
 * rather than disposed, so the same instance and its controls are reused on every opening.
 * _recentItems and the recent list's items are filled together, so a list index always addresses
 * the matching item.
 */
using System.Drawing.Drawing2D;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web;

namespace Pelsavik.Tray;

/// <summary>
/// Auswahlfenster: Projekt, Tätigkeit und Notiz werden mit der Tastatur gewählt oder eingegeben. Projekt- und
/// Tätigkeitsfelder schlagen beim Tippen die schon vorhandenen Namen vor, lassen aber jeden frei gewählten Wert zu.
/// Aus der Liste „Zuletzt verwendet“ übernimmt Alt+Nummer einen Eintrag sofort.
/// </summary>
internal sealed class SelectionForm : Form
{
   private readonly TrackingService _tracking;
   private readonly CatalogService _catalog;

   private readonly Label _status = new();
   private readonly PictureBox _statusIcon = new();
   private readonly ComboBox _project = new();
   private readonly ComboBox _activity = new();
   private readonly TextBox _note = new();
   private readonly ListBox _recent = new();
   private readonly Button _start = new();
   private readonly Button _cancel = new();
   private readonly Label _hint = new();

   /// <summary>
   /// Running entry from the last reload. Null means idle; it drives State, the status text and the
   /// unchanged-activity check in StartAsync.
   /// </summary>
   private TimeEntry? _current;
   /// <summary>
   /// Same order as _recent.Items; DrawRecent and TakeRecent index into this list with list
   /// positions.
   /// </summary>
   private List<RecentItem> _recentItems = [];
   /// <summary>
   /// Case-insensitive, so a recent item's project name matches a project regardless of casing.
   /// </summary>
   private Dictionary<string, Color> _projectColors = new(StringComparer.OrdinalIgnoreCase);

   public SelectionForm(TrackingService tracking, CatalogService catalog)
   {
      _tracking = tracking;
      _catalog = catalog;

      Text = "Pelsavik";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = true;
      TopMost = true;
      // Manual, because ShowSelectionAsync sets Location itself on every opening.
      StartPosition = FormStartPosition.Manual;
      // Schriftgröße und Abstände richten sich nach der Skalierung von Windows.
      AutoScaleMode = AutoScaleMode.Dpi;
      Font = new Font("Segoe UI", 9f);
      BackColor = Color.White;
      BackgroundImage = Assets.Image("background.png");
      BackgroundImageLayout = ImageLayout.Stretch;
      DoubleBuffered = true;
      // Set before BuildLayout, which derives every control's width and position from
      // ClientSize.Width.
      ClientSize = new Size(273, 333);
      // Lets OnKeyDown see Alt+digit before the focused child control does.
      KeyPreview = true;
      Icon = Assets.AppIcon;

      BuildLayout();
      // With no default button, Enter is handled per control, so Enter in the project field moves
      // on instead of starting.
      AcceptButton = null;
      // Escape clicks the cancel button, which hides the window.
      CancelButton = _cancel;
   }

   private void BuildLayout()
   {
      // Width of full-width controls with a 10 px margin on both sides; with 273 this is 253.
      var right = ClientSize.Width - 20;
      var y = 8;

      _statusIcon.SetBounds(10, y + 1, 16, 16);
      _statusIcon.SizeMode = PictureBoxSizeMode.Zoom;
      _statusIcon.BackColor = Color.Transparent;

      // Starts after the 16 px icon; width right − 22 ends at 263, keeping the same 10 px right
      // margin.
      _status.SetBounds(32, y, right - 22, 32);
      _status.BackColor = Color.Transparent;
      _status.ForeColor = Color.FromArgb(30, 41, 59);
      _status.Font = new Font("Segoe UI", 8.25f);
      _status.AutoEllipsis = true;
      Controls.Add(_statusIcon);
      Controls.Add(_status);
      y += 34;

      Controls.Add(Caption("Projekt", 10, y));
      y += 15;
      SetupCombo(_project, 10, y, right);
      // Enter springt weiter zur Tätigkeit; start wird dort ausgelöst.
      _project.KeyDown += (_, e) => {
         if (e.KeyCode != Keys.Enter) return;
         // Marks Enter as handled so the combo box does not process it as a normal key press.
         e.SuppressKeyPress = true;
         _activity.Focus();
         _activity.SelectAll();
      };
      y += 29;

      Controls.Add(Caption("Tätigkeit", 10, y));
      y += 15;
      SetupCombo(_activity, 10, y, right);
      _activity.KeyDown += (_, e) => {
         if (e.KeyCode != Keys.Enter) return;
         e.SuppressKeyPress = true;
         // The task is discarded; StartAsync reports validation and ArgumentException messages
         // itself through _hint.
         _ = StartAsync();
      };
      y += 30;

      _note.SetBounds(10, y, right, 23);
      _note.PlaceholderText = "Notiz (optional)";
      _note.KeyDown += (_, e) => {
         if (e.KeyCode != Keys.Enter) return;
         e.SuppressKeyPress = true;
         _ = StartAsync();
      };
      Controls.Add(_note);
      y += 29;

      Controls.Add(Caption("Zuletzt verwendet (Doppelklick, Alt+Ziffer)", 10, y));
      y += 15;
      // Exactly six 20 px rows plus 2 px for the single border, so 122 px high.
      _recent.SetBounds(10, y, right, 6 * RecentItemHeight + 2);
      _recent.DrawMode = DrawMode.OwnerDrawFixed;
      _recent.ItemHeight = RecentItemHeight;
      _recent.Font = new Font("Segoe UI", 8.25f);
      _recent.BorderStyle = BorderStyle.FixedSingle;
      _recent.IntegralHeight = false;
      _recent.DrawItem += DrawRecent;
      // A single click only fills the fields; double-click and Enter also start.
      _recent.Click += (_, _) => TakeRecent(_recent.SelectedIndex, start: false);
      _recent.DoubleClick += (_, _) => TakeRecent(_recent.SelectedIndex, start: true);
      _recent.KeyDown += (_, e) => {
         if (e.KeyCode != Keys.Enter) return;
         e.SuppressKeyPress = true;
         TakeRecent(_recent.SelectedIndex, start: true);
      };
      Controls.Add(_recent);
      y += 6 * RecentItemHeight + 8;

      // Area for validation messages, left of the buttons; SetupCombo clears it whenever a combo's
      // text changes.
      _hint.SetBounds(10, y + 4, 90, 30);
      _hint.BackColor = Color.Transparent;
      _hint.ForeColor = Color.FromArgb(185, 28, 28);
      _hint.Font = new Font("Segoe UI", 7.5f);
      Controls.Add(_hint);

      _start.Text = "Starten";
      // Right-aligned: 273 − 10 − 80 places the start button at x = 183, and the cancel button at
      // 183 − 6 − 76 = 101.
      _start.SetBounds(ClientSize.Width - 10 - 80, y, 80, 26);
      _start.Click += (_, _) => _ = StartAsync();
      StyleButton(_start, primary: true);
      Controls.Add(_start);

      _cancel.Text = "Abbrechen";
      _cancel.SetBounds(_start.Left - 6 - 76, y, 76, 26);
      // Hides instead of closing, so the form stays available for the next ShowSelectionAsync.
      _cancel.Click += (_, _) => Hide();
      StyleButton(_cancel, primary: false);
      Controls.Add(_cancel);
   }

   private static Label Caption(string text, int x, int y) => new() {
      Text = text,
      AutoSize = true,
      Location = new Point(x, y),
      BackColor = Color.Transparent,
      ForeColor = Color.FromArgb(71, 85, 105),
      Font = new Font("Segoe UI", 7.75f)
   };

   /// <summary>
   /// Ein frei editierbares Feld mit Vorschlagsliste: beim Tippen werden die vorhandenen Einträge vorgeschlagen
   /// und ergänzt, andere Eingaben bleiben möglich.
   /// </summary>
   private void SetupCombo(ComboBox c, int x, int y, int width)
   {
      c.SetBounds(x, y, width, 24);
      c.DropDownStyle = ComboBoxStyle.DropDown;
      // Suggestions come from the items Fill loads, while DropDown style still accepts any typed
      // text.
      c.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
      c.AutoCompleteSource = AutoCompleteSource.ListItems;
      c.MaxDropDownItems = 16;
      c.DropDownWidth = 320;
      c.Font = new Font("Segoe UI", 9.75f);
      c.TextChanged += (_, _) => _hint.Text = "";
      Controls.Add(c);
   }

   private static void StyleButton(Button b, bool primary)
   {
      b.FlatStyle = FlatStyle.Flat;
      b.Cursor = Cursors.Hand;
      b.Font = new Font("Segoe UI", 8.75f, primary ? FontStyle.Bold : FontStyle.Regular);
      if (primary) {
         b.BackColor = TrayIcons.Accent;
         b.ForeColor = Color.White;
         b.FlatAppearance.BorderColor = TrayIcons.Accent;
      } else {
         b.BackColor = Color.White;
         b.FlatAppearance.BorderColor = Color.FromArgb(210, 216, 222);
      }
   }

   /// <summary>
   /// A pause is also a current entry, so IsPause must be checked before treating _current as
   /// active.
   /// </summary>
   private TrayState State =>
      _current == null ? TrayState.Idle : _current.IsPause ? TrayState.Paused : TrayState.Active;

   /// <summary>
   /// Öffnet das Auswahlfenster. <paramref name="centered"/> setzt es in die Bildschirmmitte; sonst erscheint es
   /// rechts unten im Arbeitsbereich des Bildschirms, auf dem der Mauszeiger steht.
   /// </summary>
   public async Task ShowSelectionAsync(bool centered)
   {
      // Reloading first ensures the status, fields and recent list are current before the window
      // becomes visible.
      await ReloadAsync();

      if (centered) {
         Location = ScreenCenter.For(Size);
      } else {
         var work = Screen.FromPoint(Cursor.Position).WorkingArea;
         // Places the window 12 px from the bottom-right corner of the working area, which
         // excludes the taskbar, on the cursor's screen.
         Location = new Point(work.Right - Width - 12, work.Bottom - Height - 12);
      }

      if (Visible == false) Show();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;

      Activate();
      BringToFront();
      _project.Focus();
      // Den vorhandenen Eintrag markieren: eine Nummer tippen ersetzt den ganzen Namen.
      _project.SelectAll();
   }

   private async Task ReloadAsync()
   {
      // Includes archived projects and activities, so the suggestions and colours also cover names
      // of archived entries.
      _current = await _tracking.GetCurrentAsync();
      var projects = await _catalog.GetProjectsAsync(includeArchived: true);
      var activities = await _catalog.GetActivitiesAsync(includeArchived: true);

      // Ohne laufende Tätigkeit werden die Felder mit dem zuletzt verwendeten Eintrag vorbelegt, sonst mit der
      // laufenden Tätigkeit.
      _recentItems = await _tracking.GetRecentAsync();
      _projectColors = projects.ToDictionary(p => p.Name, p => TrayIcons.ParseColor(p.Color, p.Name), StringComparer.OrdinalIgnoreCase);

      Fill(_project, projects.Select(p => p.Name));
      Fill(_activity, activities.Select(a => a.Name));
      // The note and hint are cleared on every opening; prefilled project and activity are kept
      // for a quick restart.
      _note.Text = "";
      _hint.Text = "";

      _recent.BeginUpdate();
      _recent.Items.Clear();
      foreach (var item in _recentItems) _recent.Items.Add(item);
      _recent.EndUpdate();

      if (_current == null) {
         _status.Text = "Gerade läuft keine Tätigkeit.";
         _project.Text = _recentItems.FirstOrDefault()?.ProjectName ?? "";
         _activity.Text = _recentItems.FirstOrDefault()?.ActivityName ?? "";
         _start.Text = "Starten";
      } else {
         // The duration runs up to the service's rounded current time, matching how the tracked
         // time is counted.
         var since = $"seit {_current.Start:HH:mm} ({Fmt.H(_current.Duration(_tracking.RoundedNow()).TotalMinutes)} h)";
         _status.Text = _current.IsPause
            ? $"Pause {since}\nvorher: {_current.Project?.Name} – {_current.Activity?.Name}"
            : $"{_current.Project?.Name} – {_current.Activity?.Name}\n{since}";
         _project.Text = _current.Project?.Name ?? "";
         _activity.Text = _current.Activity?.Name ?? "";
         // The button reads "Wechseln" whenever an entry is running, including during a pause.
         _start.Text = "Wechseln";
      }

      _statusIcon.Image = Assets.Image(State switch {
         TrayState.Active => "state_gn.png",
         TrayState.Paused => "state_or.png",
         _ => "state_rd.png"
      });
   }

   private static void Fill(ComboBox c, IEnumerable<string> items)
   {
      c.BeginUpdate();
      c.Items.Clear();
      foreach (var item in items) c.Items.Add(item);
      c.EndUpdate();
   }

   // ---------------------------------------------------------------- Liste „Zuletzt verwendet“

   /// <summary>Zeilenhöhe eines Eintrags der Liste „Zuletzt verwendet“.</summary>
   private const int RecentItemHeight = 20;

   /// <summary>Zeichnet einen Eintrag der zuletzt verwendeten Projekt-/Tätigkeitspaare in Projektfarbe.</summary>
   private void DrawRecent(object? sender, DrawItemEventArgs e)
   {
      // The background is drawn before the index check, so the list still paints when it is empty
      // and the index is −1.
      e.DrawBackground();
      if (e.Index < 0 || e.Index >= _recentItems.Count) return;

      var item = _recentItems[e.Index];
      var selected = (e.State & DrawItemState.Selected) != 0;

      var g = e.Graphics;
      if (selected)
         using (var fill = new SolidBrush(Color.FromArgb(230, 244, 242))) g.FillRectangle(fill, e.Bounds);
      else
         using (var fill = new SolidBrush(Color.White)) g.FillRectangle(fill, e.Bounds);

      // Prefers the colour of the current project list and falls back to the colour stored with
      // the recent item.
      var projectColor = _projectColors.TryGetValue(item.ProjectName, out var known) ? known : TrayIcons.ParseColor(item.ProjectColor, item.ProjectName);
      TrayIcons.DrawSwatch(g, new Rectangle(e.Bounds.X + 5, e.Bounds.Y + 6, 8, 8), projectColor);

      var x = e.Bounds.X + 18;
      var y = e.Bounds.Y + 3;
      var projectInk = Color.FromArgb(27, 39, 51);
      var activityInk = Color.FromArgb(107, 122, 136);

      var drawFont = e.Font ?? Font;
      TextRenderer.DrawText(g, item.ProjectName, drawFont, new Point(x, y), projectInk);
      var labelWidth = TextRenderer.MeasureText(g, item.ProjectName, drawFont).Width;
      // The activity follows directly after the measured width of the project name; the −2
      // tightens the gap.
      TextRenderer.DrawText(g, "· " + item.ActivityName, drawFont, new Point(x + labelWidth - 2, y), activityInk);

      // Alt+Ziffer übernimmt den Eintrag: 1–9 für die ersten neun Einträge rechts markieren.
      if (e.Index < 9) {
         // Only indices 0 to 8 get a digit, shown as index + 1, matching Alt+1 to Alt+9.
         var shortcut = $"{e.Index + 1}";
         var width = TextRenderer.MeasureText(g, shortcut, drawFont).Width;
         TextRenderer.DrawText(g, shortcut, drawFont, new Point(e.Bounds.Right - width - 4, y), Color.FromArgb(170, 180, 190));
      }
   }

   /// <summary>Befüllt die Eingabefelder aus einem Eintrag; <paramref name="start"/> startet ihn direkt.</summary>
   private void TakeRecent(int index, bool start)
   {
      // Guards against −1 when nothing is selected and against Alt+digit beyond the list; Alt+3
      // needs at least three items.
      if (index < 0 || index >= _recentItems.Count) return;
      var item = _recentItems[index];
      _project.Text = item.ProjectName;
      _activity.Text = item.ActivityName;
      if (start) _ = StartAsync();
   }

   /// <summary>Alt+1 bis Alt+9 wählen einen „Zuletzt verwendet“-Eintrag und starten ihn.</summary>
   protected override void OnKeyDown(KeyEventArgs e)
   {
      if (e.Alt && e.KeyCode is >= Keys.D1 and <= Keys.D9) {
         e.SuppressKeyPress = true;
         // Keys.D1 to Keys.D9 are consecutive values, so the subtraction yields indices 0 to 8.
         TakeRecent(e.KeyCode - Keys.D1, start: true);
         return;
      }
      base.OnKeyDown(e);
   }
   private async Task StartAsync()
   {
      // Trimmed values are what get compared and passed to the service; the note is passed as
      // typed.
      var project = _project.Text.Trim();
      var activity = _activity.Text.Trim();
      if (project.Length == 0) { _hint.Text = "Bitte ein Projekt eingeben."; _project.Focus(); return; }
      if (activity.Length == 0) { _hint.Text = "Bitte eine Tätigkeit eingeben."; _activity.Focus(); return; }

      // Ist dieselbe Tätigkeit schon aktiv und keine Notiz angegeben, wird das Fenster nur ausgeblendet.
      if (_current is { IsPause: false }
          && string.IsNullOrWhiteSpace(_note.Text)
          && string.Equals(_current.Project?.Name, project, StringComparison.OrdinalIgnoreCase)
          && string.Equals(_current.Activity?.Name, activity, StringComparison.OrdinalIgnoreCase)) {
         // The names are compared case-insensitively. During a pause, the same names still start a
         // new entry, because IsPause must be false to skip.
         Hide();
         return;
      }

      // Prevents a second click, Enter or Alt+digit from starting again while the first call is
      // still pending.
      if (!_start.Enabled) return;
      // Hidden only on success. The finally re-enables the button even after a failed start, so
      // the user can correct the input and retry.
      _start.Enabled = false;
      try {
         await _tracking.StartAsync(project, activity, _note.Text);
         Hide();
      } catch (ArgumentException ex) {
         _hint.Text = ex.Message;
      } finally {
         _start.Enabled = true;
      }
   }

   protected override void OnFormClosing(FormClosingEventArgs e)
   {
      // Nur das Kreuz blendet das Fenster aus; Beenden kommt unverändert vom Tray-Kontext.
      if (e.CloseReason == CloseReason.UserClosing) {
         // Other close reasons, such as application exit or Windows shutdown, fall through and
         // close the form normally.
         e.Cancel = true;
         Hide();
         return;
      }
      base.OnFormClosing(e);
   }

   protected override void OnDeactivate(EventArgs e)
   {
      base.OnDeactivate(e);
      // Eine offene Vorschlagsliste schließen, wenn das Fenster den Fokus verliert.
      _project.DroppedDown = false;
      _activity.DroppedDown = false;
   }
}
