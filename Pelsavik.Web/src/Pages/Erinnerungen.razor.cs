/*
 * A Blazor page that lists reminders from ReminderService in a table and edits them in a modal
 * dialog. Its render tree is built by hand. The list is loaded on initialization and fetched again
 * after every save, toggle or delete, so the table shows what the service returns rather than
 * local edits. Editing works on a copy held in _edit, and the modal is open exactly while _edit is
 * non-null. The time field is kept as raw text in _minutesText and is parsed into minutes only
 * when SaveAsync validates the time, the message and the days.
 */
using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

[Route("/erinnerungen")]
public class Erinnerungen : ComponentBase {
    /// <summary>
    /// Each weekday flag paired with its two-letter label, in Monday-to-Sunday order. It drives
    /// both the toggle buttons in the form and the day text in the table, so this order is the
    /// display order in both places.
    /// </summary>
    private static readonly (WeekDays Flag, string Label)[] Days = [
        (WeekDays.Monday, "Mo"), (WeekDays.Tuesday, "Di"), (WeekDays.Wednesday, "Mi"),
        (WeekDays.Thursday, "Do"), (WeekDays.Friday, "Fr"), (WeekDays.Saturday, "Sa"), (WeekDays.Sunday, "So"),
    ];

    [Inject] ReminderService Reminders { get; set; } = null!;

    /// <summary>
    /// Reminders as last returned by GetAllAsync; this code only replaces the list as a whole and
    /// passes its entries to Edit, which copies them.
    /// </summary>
    private List<Reminder> _items = [];
    /// <summary>
    /// Working copy bound to the form; null closes the modal and makes BuildForm render nothing.
    /// </summary>
    private Reminder? _edit;
    /// <summary>
    /// Raw text of the time input, kept apart from _edit.Minutes so that an entry which does not
    /// parse survives re-rendering until SaveAsync checks it.
    /// </summary>
    private string? _minutesText;
    /// <summary>
    /// Validation message from the last save attempt; New and Edit reset it when the form opens.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Sequence numbers are hard-coded per source position. The row, form and footer fragments use
    /// their own ranges, so each position keeps the same number across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Erinnerungen · Pelsavik")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Erinnerungen</h1>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "toolbar");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn primary");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, New));
        builder.AddContent(12, "+ Erinnerung");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(14, "<p class=\"muted\">Das Tray-Programm prüft die Erinnerungen laufend und meldet sich mit einem Hinweisfenster, das du schließen oder schlummern lassen kannst.</p>");

        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "card");
        builder.OpenElement(17, "table");
        builder.AddAttribute(18, "class", "table");
        builder.AddMarkupContent(19, "<thead><tr><th>Meldung</th><th>Wann</th><th>Tage</th><th>Erneut nach</th><th>Aktiv</th><th></th></tr></thead>");
        builder.OpenElement(20, "tbody");
        // Rows appear in the order GetAllAsync returns them.
        foreach (var r in _items) {
            BuildRow(builder, r);
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty-state note is placed inside the card after the table, so the header row still
        // shows when there are no reminders.
        if (_items.Count == 0) {
            builder.AddMarkupContent(57, "<p class=\"muted empty\">Keine Erinnerungen eingerichtet.</p>");
        }
        builder.CloseElement();

        builder.OpenComponent<Modal>(59);
        // The open state is derived from _edit. The callback only reacts to closing, and drops the
        // copy so that unsaved changes are discarded.
        builder.AddComponentParameter(60, "Open", _edit is not null);
        builder.AddComponentParameter(61, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => {
            if (!v) {
                _edit = null;
            }
        }));
        builder.AddComponentParameter(62, "Title", "Erinnerung");
        builder.AddAttribute(63, "ChildContent", (RenderFragment)BuildForm);
        builder.AddAttribute(131, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildRow(RenderTreeBuilder builder, Reminder r) {
        builder.OpenElement(21, "tr");
        // Disabled reminders stay in the table and are only marked with the is-hidden class.
        builder.AddAttribute(22, "class", r.Enabled ? "" : "is-hidden");

        builder.OpenElement(23, "td");
        builder.OpenElement(24, "b");
        builder.AddContent(25, r.Text);
        builder.CloseElement();
        if (r.SingleShot) {
            builder.AddMarkupContent(26, "<span class=\"tag\">einmalig</span>");
        }
        builder.CloseElement();

        builder.OpenElement(28, "td");
        builder.AddContent(29, Describe(r));
        builder.CloseElement();

        builder.OpenElement(31, "td");
        builder.AddContent(32, DaysText(r.Days));
        builder.CloseElement();

        builder.OpenElement(34, "td");
        builder.AddContent(35, r.RepeatMinutes);
        builder.AddContent(36, " Min.");
        builder.CloseElement();

        builder.OpenElement(38, "td");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "link");
        // Toggling saves at once through ToggleAsync without opening the modal.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(r)));
        builder.AddContent(42, r.Enabled ? "aktiv" : "aus");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "td");
        builder.AddAttribute(45, "class", "num nowrap");
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "class", "icon-btn");
        builder.AddAttribute(48, "title", "Bearbeiten");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Edit(r); }));
        builder.AddMarkupContent(50, "✎");
        builder.CloseElement();
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "icon-btn");
        builder.AddAttribute(54, "title", "Löschen");
        // Deleting removes the reminder by its Id and reloads the list.
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(r)));
        builder.AddMarkupContent(56, "🗑");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildForm(RenderTreeBuilder builder) {
        // Every field below binds to _edit, so nothing is rendered without it.
        if (_edit is null) {
            return;
        }

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "form-grid");

        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "class", "span-2");
        builder.AddContent(68, "Meldung ");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "value", BindConverter.FormatValue(_edit.Text, culture: null));
        // Binders write straight into the copy, so the listed reminder changes only after a
        // successful save and reload.
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.Text = value, _edit.Text, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(73, "label");
        builder.AddContent(74, "Art");
        builder.OpenElement(75, "select");
        builder.AddAttribute(76, "value", BindConverter.FormatValue(_edit.Kind, culture: null));
        // Changing the kind re-renders the label of the time field, which switches between clock
        // time and worked time.
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder<ReminderKind>(this, value => _edit!.Kind = value, _edit.Kind, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(78, "option");
        builder.AddAttribute(79, "value", ReminderKind.DailyWorkTime);
        builder.AddContent(80, "nach Arbeitszeit am Tag");
        builder.CloseElement();
        builder.OpenElement(82, "option");
        builder.AddAttribute(83, "value", ReminderKind.WeeklyWorkTime);
        builder.AddContent(84, "nach Arbeitszeit in der Woche");
        builder.CloseElement();
        builder.OpenElement(86, "option");
        builder.AddAttribute(87, "value", ReminderKind.MonthlyWorkTime);
        builder.AddContent(88, "nach Arbeitszeit im Monat");
        builder.CloseElement();
        builder.OpenElement(90, "option");
        builder.AddAttribute(91, "value", ReminderKind.FixedTime);
        builder.AddContent(92, "zu einer festen Uhrzeit");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(94, "label");
        builder.AddContent(95, _edit.Kind == ReminderKind.FixedTime ? "Uhrzeit (hh:mm)" : "Arbeitszeit (h:mm)");
        builder.OpenElement(97, "input");
        builder.AddAttribute(98, "placeholder", "8:00");
        // This input binds to _minutesText rather than to Minutes, so free text such as "8:00" is
        // kept as typed and converted later.
        builder.AddAttribute(99, "value", BindConverter.FormatValue(_minutesText, culture: null));
        builder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, value => _minutesText = value, _minutesText, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(102, "label");
        builder.AddContent(103, "Erneut erinnern nach (Minuten) ");
        builder.OpenElement(104, "input");
        builder.AddAttribute(105, "type", "number");
        builder.AddAttribute(106, "min", "1");
        // Repeat minutes are formatted and parsed with the invariant culture; min="1" only limits
        // the browser control.
        builder.AddAttribute(107, "value", BindConverter.FormatValue(_edit.RepeatMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _edit!.RepeatMinutes = value, _edit.RepeatMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "label");
        builder.AddAttribute(111, "class", "check");
        builder.OpenElement(112, "input");
        builder.AddAttribute(113, "type", "checkbox");
        builder.AddAttribute(114, "checked", BindConverter.FormatValue(_edit.SingleShot, culture: null));
        builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _edit!.SingleShot = value, _edit.SingleShot, culture: null));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(116, " nur einmal erinnern");
        builder.CloseElement();

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "span-2");
        builder.AddMarkupContent(120, "<div class=\"label\">An welchen Tagen</div>");
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "weekdays");
        // Each button XORs its flag into Days, so a click toggles that one day: with Mo and Di
        // set, clicking Di leaves only Mo. type="button" keeps the click from acting as a form
        // submit.
        foreach (var (flag, label) in Days) {
            builder.OpenElement(123, "button");
            builder.AddAttribute(124, "type", "button");
            builder.AddAttribute(125, "class", (_edit.Days & flag) != 0 ? "on" : "");
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit!.Days ^= flag; }));
            builder.AddContent(127, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Shows the message set by the last failed SaveAsync inside the modal.
        if (_error is not null) {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "alert error");
            builder.AddContent(130, _error);
            builder.CloseElement();
        }
    }

    private void BuildFooter(RenderTreeBuilder builder) {
        builder.AddMarkupContent(132, "<span class=\"spacer\"></span>");
        builder.OpenElement(133, "button");
        builder.AddAttribute(134, "class", "btn");
        // Cancel only drops the copy; Save runs SaveAsync, which keeps the modal open when
        // validation fails.
        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit = null; }));
        builder.AddContent(136, "Abbrechen");
        builder.CloseElement();
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "class", "btn primary");
        builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(141, "Speichern");
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() {
        // Initial load only; later reloads happen inside SaveAsync, ToggleAsync and DeleteAsync.
        _items = await Reminders.GetAllAsync();
    }

    /// <summary>
    /// The kind selects the phrase, and Fmt.H formats Minutes for every kind. Any kind not listed,
    /// DailyWorkTime included, falls through to the per-day wording.
    /// </summary>
    private static string Describe(Reminder r) => r.Kind switch {
        ReminderKind.FixedTime => "um " + Fmt.H(r.Minutes) + " Uhr",
        ReminderKind.WeeklyWorkTime => "nach " + Fmt.H(r.Minutes) + " h in der Woche",
        ReminderKind.MonthlyWorkTime => "nach " + Fmt.H(r.Minutes) + " h im Monat",
        _ => "nach " + Fmt.H(r.Minutes) + " h am Tag",
    };

    /// <summary>
    /// The combined values Workdays and EveryDay get short names. Any other set lists its labels in
    /// Days order, so Monday plus Wednesday gives "Mo Mi", and a set with no flags gives an empty
    /// string.
    /// </summary>
    private static string DaysText(WeekDays d) =>
        d == WeekDays.Workdays ? "Mo–Fr"
        : d == WeekDays.EveryDay ? "täglich"
        : string.Join(" ", Days.Where(x => (d & x.Flag) != 0).Select(x => x.Label));

    private void New() {
        // A fresh reminder defaults to a daily one after 8 * 60 = 480 worked minutes, with the
        // time text set to the matching "8:00".
        _edit = new Reminder { Text = "Feierabend", Kind = ReminderKind.DailyWorkTime, Minutes = 8 * 60 };
        _minutesText = "8:00";
        _error = null;
    }

    private void Edit(Reminder r) {
        // Every field is copied into a new Reminder so that form edits never touch the instance
        // shown in the table. Id, CreatedUtc, LastAcknowledged and SnoozedUntil carry over
        // unchanged.
        _edit = new Reminder {
            Id = r.Id, CreatedUtc = r.CreatedUtc, Text = r.Text, Kind = r.Kind, Minutes = r.Minutes,
            RepeatMinutes = r.RepeatMinutes, Days = r.Days, SingleShot = r.SingleShot, Enabled = r.Enabled,
            LastAcknowledged = r.LastAcknowledged, SnoozedUntil = r.SnoozedUntil,
        };
        _minutesText = Fmt.H(r.Minutes);
        _error = null;
    }

    private async Task SaveAsync() {
        if (_edit is null) {
            return;
        }
        // Checks run in a fixed order: time, then message, then days. The first failure sets
        // _error and returns with the modal still open. A time that does not parse, or that parses
        // to zero or less, is rejected.
        if (Fmt.ParseMinutes(_minutesText) is not int minutes || minutes <= 0) {
            _error = "Bitte eine Zeit wie 8:00 eingeben.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_edit.Text)) {
            _error = "Bitte eine Meldung eingeben.";
            return;
        }
        if (_edit.Days == WeekDays.None) {
            _error = "Bitte mindestens einen Tag wählen.";
            return;
        }
        // Minutes is written only after all checks pass. The copy is then saved, the modal is
        // closed and the list is reloaded.
        _edit.Minutes = minutes;
        await Reminders.SaveAsync(_edit);
        _edit = null;
        _items = await Reminders.GetAllAsync();
    }

    private async Task ToggleAsync(Reminder r) {
        // Reuses Edit to build the copy, then flips Enabled and saves it the same way as the form
        // does. _edit is cleared afterwards because the toggle has no form to show.
        Edit(r);
        _edit!.Enabled = !r.Enabled;
        await Reminders.SaveAsync(_edit);
        _edit = null;
        _items = await Reminders.GetAllAsync();
    }

    private async Task DeleteAsync(Reminder r) {
        // The list is reloaded after the delete rather than having the entry removed locally.
        await Reminders.DeleteAsync(r.Id);
        _items = await Reminders.GetAllAsync();
    }
}
