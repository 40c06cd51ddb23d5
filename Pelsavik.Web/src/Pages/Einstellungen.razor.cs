/*
 * Renders the settings page as a hand-built render tree with five cards and one modal dialog for
 * work-time entries. OnInitializedAsync loads the app settings, the current user and the work
 * schedule. Most form fields bind straight to those loaded objects, so an edit only changes memory
 * until SaveAsync writes settings and user back. A work-time entry is edited as a separate
 * WorkModel held in _model: a table row or the new-entry button fills it, which opens the modal,
 * and saving or deleting goes through BalanceService and then reloads the schedule. The holiday
 * button first saves the settings, then fills in holidays for this year and next.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

/// <summary>
/// The markup is emitted in code. Each builder call passes a fixed sequence number per call site,
/// which Blazor's diff uses to match elements across renders, so numbers must stay constant and
/// unique within one builder.
/// </summary>
[Route("/einstellungen")]
public class Einstellungen : ComponentBase
{
    /// <summary>
    /// The framework sets injected properties before OnInitializedAsync runs. The null!
    /// initializers only quiet nullability warnings, and nothing reads these properties earlier.
    /// </summary>
    [Inject] private SettingsService Settings { get; set; } = null!;
    [Inject] private CurrentUser Me { get; set; } = null!;
    [Inject] private HolidayService Holidays { get; set; } = null!;
    [Inject] private BalanceService Balance { get; set; } = null!;

    /// <summary>
    /// Both stay null until OnInitializedAsync has loaded them. Until then the render tree leaves
    /// out the cards bound to them, and SaveAsync returns without saving.
    /// </summary>
    private AppSettings? _settings;
    private User? _user;
    /// <summary>
    /// Set by SaveAsync and not reset anywhere in this class, so once shown the saved alert stays
    /// for the life of the component.
    /// </summary>
    private bool _saved;

    /// <summary>
    /// Filled by LoadScheduleAsync. The first render can run before loading finishes, which is why
    /// the table checks _schedule for null despite null!. _current is compared to the listed models
    /// by reference, so a row is highlighted only when ModelFor returns an object that is itself in
    /// Models.
    /// </summary>
    private WorkSchedule _schedule = null!;
    private WorkModel _current = null!;

    /// <summary>
    /// A non-null _model means the dialog is open, and clearing it closes the dialog. _modelIsNew
    /// marks entries created by NewModel: they get no delete button and must carry a date.
    /// _modelError is shown inside the dialog and is cleared whenever a dialog is opened.
    /// _holidayResult holds the message from the last ApplyHolidaysAsync.
    /// </summary>
    private WorkModel? _model;
    private bool _modelIsNew;
    private string? _modelError;
    private string? _holidayResult;

    /// <summary>
    /// Listed Monday to Sunday with German short names. DaysText and the dialog's target inputs
    /// both loop over this array, so its order sets both the order of the dialog inputs and the
    /// order of the days column.
    /// </summary>
    private static readonly (DayOfWeek day, string name)[] Weekdays =
    {
        (DayOfWeek.Monday, "Mo"), (DayOfWeek.Tuesday, "Di"), (DayOfWeek.Wednesday, "Mi"),
        (DayOfWeek.Thursday, "Do"), (DayOfWeek.Friday, "Fr"), (DayOfWeek.Saturday, "Sa"),
        (DayOfWeek.Sunday, "So")
    };

    // Stand der Installation (ohne Build-Zeitstempel).
    private static readonly string Version =
        (typeof(Fmt).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "2.0")
        .Split('+')[0];

    /// <summary>
    /// Builds the whole page. The cards for settings, profile and holidays render empty bodies
    /// until their data has loaded. The dialog is always in the tree, and only its Open parameter
    /// decides whether it shows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The PageTitle child content sets the browser tab title.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Einstellungen · Pelsavik")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<div class=\"page-head\"><h1>Einstellungen</h1></div>");
        // Shown only after SaveAsync has finished.
        if (_saved)
        {
            builder.AddMarkupContent(5, "<div class=\"alert ok\">Gespeichert.</div>");
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "grid-2");

        // Erfassung
        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "card");
        builder.AddMarkupContent(10, "<div class=\"card-head\"><h2>Erfassung</h2></div>");
        // The local settings variable is captured by every binder lambda in this block, so each
        // change writes into the same AppSettings instance that SaveAsync later saves.
        if (_settings is not null)
        {
            var settings = _settings;
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "form-grid");

            builder.OpenElement(13, "label");
            builder.AddMarkupContent(14, "Zeiten runden auf\r\n                    ");
            builder.OpenElement(15, "select");
            // BindConverter formats the current int for the select, and CreateBinder parses the
            // chosen option's string back into an int. For example, choosing "15 Minuten" stores
            // 15 and "nicht runden" stores 0.
            builder.AddAttribute(16, "value", BindConverter.FormatValue(settings.RoundingMinutes));
            builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.RoundingMinutes = value, settings.RoundingMinutes));
            // Tells the renderer that the onchange handler updates the value attribute, so the
            // browser's own change stays in sync with the diff.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", "0");
            builder.AddContent(20, "nicht runden");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n                        ");
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", "1");
            builder.AddContent(24, "1 Minute");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n                        ");
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", "5");
            builder.AddContent(28, "5 Minuten");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n                        ");
            builder.OpenElement(30, "option");
            builder.AddAttribute(31, "value", "10");
            builder.AddContent(32, "10 Minuten");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                        ");
            builder.OpenElement(34, "option");
            builder.AddAttribute(35, "value", "15");
            builder.AddContent(36, "15 Minuten");
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n                        ");
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", "30");
            builder.AddContent(40, "30 Minuten");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(41, "\r\n                ");
            builder.OpenElement(42, "label");
            builder.AddContent(43, "Letzte Buchungen im Tray ");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "number");
            // min and max only limit the browser's input. The binder assigns any value that parses
            // as an integer.
            builder.AddAttribute(46, "min", "1");
            builder.AddAttribute(47, "max", "20");
            // InvariantCulture keeps number parsing and formatting independent of the server's
            // culture.
            builder.AddAttribute(48, "value", BindConverter.FormatValue(settings.RecentCount, CultureInfo.InvariantCulture));
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.RecentCount = value, settings.RecentCount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(50, "\r\n                ");
            builder.OpenElement(51, "label");
            // The label shows that 0 turns the prompt off. No upper bound is set here.
            builder.AddMarkupContent(52, "„Noch aktuell?“ nach (Minuten, 0 = aus) ");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "type", "number");
            builder.AddAttribute(55, "min", "0");
            builder.AddAttribute(56, "value", BindConverter.FormatValue(settings.StillCurrentMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.StillCurrentMinutes = value, settings.StillCurrentMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(58, "\r\n                ");
            builder.OpenElement(59, "label");
            builder.AddContent(60, "Datenbank-Sicherungen behalten ");
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "type", "number");
            builder.AddAttribute(63, "min", "0");
            builder.AddAttribute(64, "max", "50");
            builder.AddAttribute(65, "value", BindConverter.FormatValue(settings.BackupCount, CultureInfo.InvariantCulture));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.BackupCount = value, settings.BackupCount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(67, "\r\n                ");
            builder.OpenElement(68, "label");
            builder.AddContent(69, "Port der Web-Verwaltung ");
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "type", "number");
            // The allowed port range is 1024 to 65535. The note after this grid says the new port
            // only takes effect after a restart.
            builder.AddAttribute(72, "min", "1024");
            builder.AddAttribute(73, "max", "65535");
            builder.AddAttribute(74, "value", BindConverter.FormatValue(settings.WebPort, CultureInfo.InvariantCulture));
            builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.WebPort = value, settings.WebPort, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(76, "\r\n                ");
            builder.OpenElement(77, "label");
            builder.AddAttribute(78, "class", "check span-2");
            builder.OpenElement(79, "input");
            builder.AddAttribute(80, "type", "checkbox");
            // A checkbox binds through checked instead of value, so the binder gets a bool and
            // SetUpdatesAttributeName names checked.
            builder.AddAttribute(81, "checked", BindConverter.FormatValue(settings.CloseEntryOnExit));
            builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.CloseEntryOnExit = value, settings.CloseEntryOnExit));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(83, " laufende Buchung beim Beenden / Herunterfahren abschließen");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n            ");
            builder.AddMarkupContent(85, "<p class=\"muted small\">Der Port wird nach einem Neustart von Pelsavik wirksam.</p>");
        }
        builder.CloseElement();

        // Profil und Sollzeiten
        builder.AddMarkupContent(86, "\r\n\r\n    ");
        builder.OpenElement(87, "section");
        builder.AddAttribute(88, "class", "card");
        builder.AddAttribute(89, "id", "sollzeiten");
        builder.AddMarkupContent(90, "<div class=\"card-head\"><h2>Profil und Sollzeiten</h2></div>");
        // Name fields bind straight to the loaded User and are only written back by SaveAsync, not
        // by the work-time dialog.
        if (_user is not null)
        {
            var user = _user;
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "form-grid");
            builder.OpenElement(93, "label");
            builder.AddContent(94, "Vorname ");
            builder.OpenElement(95, "input");
            builder.AddAttribute(96, "value", BindConverter.FormatValue(user.FirstName));
            builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => user.FirstName = value, user.FirstName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                ");
            builder.OpenElement(99, "label");
            builder.AddContent(100, "Nachname ");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "value", BindConverter.FormatValue(user.LastName));
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, value => user.LastName = value, user.LastName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(104, "\r\n            ");
            builder.AddMarkupContent(105, "<div class=\"label\" style=\"margin-top:.9rem\">Arbeitszeit und Urlaub</div>");
            // The first render can happen before LoadScheduleAsync finishes, so the table is left
            // out while _schedule is null.
            if (_schedule is not null)
            {
                builder.OpenElement(106, "table");
                builder.AddAttribute(107, "class", "table");
                builder.AddMarkupContent(108, "<thead><tr><th>Gültig ab</th><th class=\"num\">Woche</th><th>Tage</th><th class=\"num\">Urlaub/Jahr</th></tr></thead>\r\n                    ");
                builder.OpenElement(109, "tbody");
                // Each row's click lambda captures its own m, because a foreach variable is fresh
                // per iteration, so clicking a row opens that row's entry.
                foreach (var m in _schedule.Models)
                {
                    builder.OpenElement(110, "tr");
                    // The model valid today gets the is-today class.
                    builder.AddAttribute(111, "class", "clickable " + (ReferenceEquals(m, _current) ? "is-today" : ""));
                    builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditModel(m)));
                    builder.AddAttribute(113, "title", m.Note);
                    builder.OpenElement(114, "td");
                    builder.AddAttribute(115, "class", "nowrap");
                    // ValidFrom equal to DateOnly.MinValue marks the entry that applies from the
                    // start of the time account, and it is shown as "Beginn" instead of a date.
                    builder.AddContent(116, m.ValidFrom == DateOnly.MinValue ? "Beginn" : Fmt.Date(m.ValidFrom));
                    builder.CloseElement();
                    builder.AddMarkupContent(117, "\r\n                                ");
                    builder.OpenElement(118, "td");
                    builder.AddAttribute(119, "class", "num tabular nowrap");
                    builder.AddContent(120, Fmt.H(m.WeekMinutes));
                    builder.AddContent(121, " h");
                    builder.CloseElement();
                    builder.AddMarkupContent(122, "\r\n                                ");
                    builder.OpenElement(123, "td");
                    builder.AddAttribute(124, "class", "muted small");
                    builder.AddContent(125, DaysText(m));
                    builder.CloseElement();
                    builder.AddMarkupContent(126, "\r\n                                ");
                    builder.OpenElement(127, "td");
                    builder.AddAttribute(128, "class", "num tabular");
                    builder.AddContent(129, m.VacationDaysPerYear);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "inline-form");
            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "btn");
            // Opens the dialog with a new dated entry prefilled by NewModel.
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewModel));
            builder.AddMarkupContent(135, "Neue Arbeitszeit ab …");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n            ");
            builder.AddMarkupContent(137, "<p class=\"muted small\">Ändert sich Arbeitszeit oder Urlaub, lege einen neuen Eintrag mit Datum an. Tage davor rechnen weiter mit den alten Werten. Wechselt der Urlaub im Laufe eines Jahres, zählt jeder Monat mit dem Wert, der am 1. des Monats gilt (anteilig, auf halbe Tage gerundet).</p>\r\n            ");
            builder.OpenElement(138, "p");
            builder.AddAttribute(139, "class", "muted small");
            builder.AddContent(140, "Windows-Benutzer: ");
            // Shown read-only. No input on this page changes WindowsName.
            builder.AddContent(141, user.WindowsName);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Feiertage, Urlaub und Überstunden
        builder.AddMarkupContent(142, "\r\n\r\n    ");
        builder.OpenElement(143, "section");
        builder.AddAttribute(144, "class", "card");
        builder.AddAttribute(145, "id", "feiertage");
        builder.AddMarkupContent(146, "<div class=\"card-head\"><h2>Feiertage, Urlaub und Überstunden</h2></div>");
        if (_settings is not null)
        {
            var settings = _settings;
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "form-grid");
            builder.OpenElement(149, "label");
            builder.AddAttribute(150, "class", "span-2");
            builder.AddMarkupContent(151, "Bundesland für Feiertage\r\n                    ");
            builder.OpenElement(152, "select");
            // An empty value means no state is chosen. That hides the apply-holidays button below
            // and is passed on as the state by SaveAsync.
            builder.AddAttribute(153, "value", BindConverter.FormatValue(settings.FederalState));
            builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.FederalState = value, settings.FederalState));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(155, "option");
            // Calling AddAttribute with only a name adds a boolean attribute, so this option's
            // value is empty and selecting it stores an empty FederalState.
            builder.AddAttribute(156, "value");
            builder.AddContent(157, "keine automatischen Feiertage");
            builder.CloseElement();
            // Each state tuple's first item is the option value that gets stored, and the second
            // is the visible label.
            foreach (var state in GermanHolidays.States)
            {
                builder.OpenElement(158, "option");
                builder.AddAttribute(159, "value", state.Item1);
                builder.AddContent(160, state.Item2);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(161, "\r\n                ");
            builder.OpenElement(162, "label");
            builder.AddAttribute(163, "class", "check span-2");
            builder.OpenElement(164, "input");
            builder.AddAttribute(165, "type", "checkbox");
            builder.AddAttribute(166, "checked", BindConverter.FormatValue(settings.VacationPerYear));
            builder.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.VacationPerYear = value, settings.VacationPerYear));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(168, " Urlaub für jedes Jahr einzeln betrachten (Resturlaub wird nicht übertragen)");
            builder.CloseElement();

            builder.AddMarkupContent(169, "\r\n                ");
            builder.OpenElement(170, "label");
            builder.AddAttribute(171, "class", "check span-2");
            builder.OpenElement(172, "input");
            builder.AddAttribute(173, "type", "checkbox");
            builder.AddAttribute(174, "checked", BindConverter.FormatValue(settings.OvertimePerYear));
            builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, value => settings.OvertimePerYear = value, settings.OvertimePerYear));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(176, " Überstunden für jedes Jahr einzeln betrachten (Saldo beginnt am 1. Januar bei 0)");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(177, "\r\n            ");
            builder.AddMarkupContent(178, "<p class=\"muted small\">Mit Bundesland trägt Pelsavik die Feiertage für das laufende und das nächste Jahr beim Start automatisch ein. Weitere Jahre im Kalender.</p>");
            // The button only appears once a state is chosen, because ApplyHolidaysAsync uses the
            // stored state.
            if (!string.IsNullOrEmpty(settings.FederalState))
            {
                builder.OpenElement(179, "button");
                builder.AddAttribute(180, "class", "btn");
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyHolidaysAsync));
                builder.AddContent(182, "Feiertage ");
                // The years shown come from Fmt.Today, the same source ApplyHolidaysAsync uses, so
                // the label matches the years actually filled in.
                builder.AddContent(183, Fmt.Today.Year);
                builder.AddContent(184, " und ");
                builder.AddContent(185, Fmt.Today.Year + 1);
                builder.AddContent(186, " jetzt eintragen");
                builder.CloseElement();
                if (_holidayResult is not null)
                {
                    builder.OpenElement(187, "span");
                    builder.AddAttribute(188, "class", "muted small");
                    builder.AddContent(189, _holidayResult);
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();
        // Closes the grid-2 wrapper that holds the three cards above.
        builder.CloseElement();

        // Speichern
        builder.AddMarkupContent(190, "\r\n\r\n");
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "actions-bar");
        builder.OpenElement(193, "button");
        builder.AddAttribute(194, "class", "btn primary");
        // Saves settings and profile only. Work-time entries are saved one by one from the dialog.
        builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(196, "Einstellungen speichern");
        builder.CloseElement();
        builder.CloseElement();

        // Speicherort
        builder.AddMarkupContent(197, "\r\n\r\n");
        builder.OpenElement(198, "section");
        builder.AddAttribute(199, "class", "card");
        builder.AddMarkupContent(200, "<div class=\"card-head\"><h2>Speicherort</h2></div>\r\n    ");
        builder.OpenElement(201, "p");
        builder.AddContent(202, "Datenbank: ");
        builder.OpenElement(203, "code");
        // Both paths come straight from PelsavikPaths and are only shown, not editable.
        builder.AddContent(204, PelsavikPaths.DatabaseFile);
        builder.CloseElement();
        builder.AddMarkupContent(205, "<br>\r\n       Sicherungen: ");
        builder.OpenElement(206, "code");
        builder.AddContent(207, PelsavikPaths.BackupDirectory);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Über
        builder.AddMarkupContent(208, "\r\n\r\n");
        builder.OpenElement(209, "section");
        builder.AddAttribute(210, "class", "card about");
        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "about-splash");
        builder.AddMarkupContent(213, "<img src=\"_content/Pelsavik.Web/img/splash.png\" alt=\"pelsavik – Simplicity of Timerecording\">\r\n        ");
        builder.OpenElement(214, "span");
        builder.AddAttribute(215, "class", "about-version");
        builder.AddContent(216, "Version ");
        // Version is computed once per process from the informational version attribute of Fmt's
        // assembly.
        builder.AddContent(217, Version);
        builder.CloseElement();
        builder.AddMarkupContent(218, "\r\n        ");
        builder.OpenElement(219, "span");
        builder.AddAttribute(220, "class", "about-copy");
        builder.AddMarkupContent(221, "© 2009–");
        builder.AddContent(222, DateTime.Now.Year);
        builder.AddContent(223, " pelsavik Software");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(224, "\r\n    ");
        builder.OpenElement(225, "div");
        builder.AddMarkupContent(226, "<h2>Über Pelsavik</h2>\r\n        ");
        builder.AddMarkupContent(227, "<p>Zeiterfassung für den Windows-Arbeitsplatz: Tray-Programm mit nativem Auswahlfenster, Verwaltung im Browser, Datenbank eingebettet.</p>\r\n        ");
        builder.OpenElement(228, "p");
        builder.AddAttribute(229, "class", "muted small");
        builder.AddContent(230, "Version ");
        builder.AddContent(231, Version);
        builder.AddMarkupContent(232, " · .NET ");
        builder.AddContent(233, Environment.Version);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Dialog für einen Arbeitszeit-Eintrag
        builder.AddMarkupContent(234, "\r\n\r\n");
        // The modal opens while _model is set. When it reports a change to false, for example from
        // its own close control, _model is cleared. A change to true is ignored, because opening
        // only happens through EditModel or NewModel.
        builder.OpenComponent<Modal>(235);
        builder.AddComponentParameter(236, "Open", _model is not null);
        builder.AddComponentParameter(237, "OpenChanged", EventCallback.Factory.Create<bool>(this, v =>
        {
            if (!v)
            {
                _model = null;
            }
        }));
        // The title is chosen in this order: no model gives an empty string, the start entry gives
        // "Arbeitszeit ab Beginn", a new entry gives "Neue Arbeitszeit", and any other entry gives
        // its formatted date.
        builder.AddComponentParameter(238, "Title",
            _model is null ? ""
            : _model.ValidFrom == DateOnly.MinValue ? "Arbeitszeit ab Beginn"
            : _modelIsNew ? "Neue Arbeitszeit"
            : "Arbeitszeit ab " + Fmt.Date(_model.ValidFrom));
        // Both fragments are built by separate methods with their own builders. Their sequence
        // numbers continue the range used here, 240 to 283 for the form and 285 upward for the
        // footer.
        builder.AddAttribute(239, "ChildContent", (RenderFragment)BuildModelForm);
        builder.AddAttribute(284, "Footer", (RenderFragment)BuildModelFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders nothing without a model. Date and note inputs appear only for dated entries, so the
    /// start entry keeps DateOnly.MinValue and cannot be moved to another date.
    /// </summary>
    private void BuildModelForm(RenderTreeBuilder builder)
    {
        if (_model is null)
        {
            return;
        }
        var model = _model;
        if (model.ValidFrom != DateOnly.MinValue)
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "form-grid");
            builder.OpenElement(242, "label");
            builder.AddMarkupContent(243, "Gültig ab ");
            builder.OpenElement(244, "input");
            builder.AddAttribute(245, "type", "date");
            // The yyyy-MM-dd format is the one an HTML date input uses for its value, so the date
            // round-trips through the browser.
            builder.AddAttribute(246, "value", BindConverter.FormatValue(model.ValidFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(247, "onchange", EventCallback.Factory.CreateBinder(this, value => model.ValidFrom = value, model.ValidFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(248, "\r\n                    ");
            builder.OpenElement(249, "label");
            builder.AddContent(250, "Notiz ");
            builder.OpenElement(251, "input");
            builder.AddAttribute(252, "placeholder", "z. B. Teilzeit");
            builder.AddAttribute(253, "value", BindConverter.FormatValue(model.Note));
            builder.AddAttribute(254, "onchange", EventCallback.Factory.CreateBinder(this, value => model.Note = value, model.Note));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "targets");
        foreach (var (day, name) in Weekdays)
        {
            builder.OpenElement(257, "label");
            builder.AddContent(258, name);
            builder.AddContent(259, " ");
            builder.OpenElement(260, "input");
            // These inputs use a plain change handler instead of a binder. The value is shown with
            // Fmt.H and the typed text is parsed by Fmt.ParseMinutes.
            builder.AddAttribute(261, "value", Fmt.H(model.TargetMinutes(day)));
            builder.AddAttribute(262, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A null parse result counts as 0, and Math.Max clamps negatives to 0. For
                // example, a parse result of -30 stores 0 for that day.
                model.SetTarget(day, Math.Max(0, Fmt.ParseMinutes((string?)e.Value) ?? 0));
            }));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(263, "\r\n            ");
        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "form-grid");
        builder.OpenElement(266, "label");
        builder.AddContent(267, "Urlaubstage pro Jahr ");
        builder.OpenElement(268, "input");
        builder.AddAttribute(269, "type", "number");
        builder.AddAttribute(270, "min", "0");
        builder.AddAttribute(271, "value", BindConverter.FormatValue(model.VacationDaysPerYear, CultureInfo.InvariantCulture));
        builder.AddAttribute(272, "onchange", EventCallback.Factory.CreateBinder(this, value => model.VacationDaysPerYear = value, model.VacationDaysPerYear, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\r\n                ");
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "muted small align-end");
        builder.AddContent(276, "Wochensoll: ");
        builder.OpenElement(277, "b");
        // The week total is read from the model on every render, so it follows each target change
        // as soon as the dialog re-renders.
        builder.AddContent(278, Fmt.H(model.WeekMinutes));
        builder.CloseElement();
        builder.AddContent(279, " h");
        builder.CloseElement();
        builder.CloseElement();

        // Warns that editing the start entry also changes past balances.
        if (model.ValidFrom == DateOnly.MinValue)
        {
            builder.AddMarkupContent(280, "<p class=\"muted small\">Diese Werte gelten vom Beginn des Zeitkontos bis zur ersten Änderung. Wer sie ändert, ändert auch die Vergangenheit. Für eine Änderung ab heute oder später „Neue Arbeitszeit ab …“ nehmen.</p>");
        }
        if (_modelError is not null)
        {
            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "alert");
            builder.AddContent(283, _modelError);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Delete is offered only for an entry that already exists: it needs a non-empty Id and must
    /// not come from NewModel. Cancel only clears _model, so unsaved dialog edits are dropped.
    /// </summary>
    private void BuildModelFooter(RenderTreeBuilder builder)
    {
        if (_model is not null && _model.Id != Guid.Empty && !_modelIsNew)
        {
            builder.OpenElement(285, "button");
            builder.AddAttribute(286, "class", "btn danger-outline");
            builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteModelAsync));
            builder.AddMarkupContent(288, "Löschen");
            builder.CloseElement();
        }
        builder.AddMarkupContent(289, "<span class=\"spacer\"></span>\r\n        ");
        builder.OpenElement(290, "button");
        builder.AddAttribute(291, "class", "btn");
        builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _model = null; }));
        builder.AddContent(293, "Abbrechen");
        builder.CloseElement();
        builder.AddMarkupContent(294, "\r\n        ");
        builder.OpenElement(295, "button");
        builder.AddAttribute(296, "class", "btn primary");
        builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveModelAsync));
        builder.AddContent(298, "Speichern");
        builder.CloseElement();
    }

    /// <summary>
    /// Loads settings, user and schedule one after another. The component can render between the
    /// awaits, which is why the render code checks each field for null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _settings = await Settings.LoadAsync();
        _user = await Me.GetAsync();
        await LoadScheduleAsync();
    }

    /// <summary>
    /// Replaces the schedule and works out the model valid today. It runs after each save or delete
    /// so the table shows what was stored.
    /// </summary>
    private async Task LoadScheduleAsync()
    {
        _schedule = await Balance.GetScheduleAsync();
        _current = _schedule.ModelFor(Fmt.Today);
    }

    /// <summary>
    /// Lists only days with a target above zero. When every listed day has the same target, it
    /// joins the names and appends one shared value, for example Mo, Di, Mi, Do, Fr with 480 each
    /// becomes the names followed by " je " and Fmt.H(480). When the values differ, for example Mo
    /// to Do at 480 and Fr at 300, each day is shown with its own value, separated by " · ".
    /// </summary>
    private static string DaysText(WorkModel m)
    {
        var list = Weekdays.Where(d => m.TargetMinutes(d.day) > 0).ToList();
        if (list.Count == 0)
        {
            return "keine Sollzeit";
        }
        var distinct = list.Select(d => m.TargetMinutes(d.day)).Distinct().ToList();
        return distinct.Count == 1
            ? string.Join(", ", list.Select(d => d.name)) + " je " + Fmt.H(distinct[0])
            : string.Join(" · ", list.Select(d => d.name + " " + Fmt.H(m.TargetMinutes(d.day))));
    }

    /// <summary>
    /// The dialog edits the object returned by CopyFrom on a freshly created WorkModel that carries
    /// m's Id, ValidFrom and Note, instead of m itself. Keeping the Id lets SaveModelAsync and
    /// DeleteModelAsync target the stored entry.
    /// </summary>
    private void EditModel(WorkModel m)
    {
        _model = new WorkModel { Id = m.Id, ValidFrom = m.ValidFrom, Note = m.Note }.CopyFrom(m);
        _modelIsNew = false;
        _modelError = null;
    }

    private void NewModel()
    {
        // The new entry starts from the values of the last listed entry, so it waits until the
        // schedule has loaded. Models must not be empty, or indexing with ^1 throws.
        if (_schedule is null) return;
        // The last listed entry supplies the starting values for the new one.
        var last = _schedule.Models[^1];
        // The default start is the first day of next month. In mid-March that gives the 1st of
        // April, and in December AddMonths rolls over into January of the following year.
        var from = new DateOnly(Fmt.Today.Year, Fmt.Today.Month, 1).AddMonths(1);
        // An empty Id marks the entry as not yet stored, which hides the delete button.
        _model = new WorkModel { Id = Guid.Empty, ValidFrom = from }.CopyFrom(last);
        _modelIsNew = true;
        _modelError = null;
    }

    /// <summary>
    /// Returns early when no dialog is open. A new entry without a date is rejected with a message
    /// and the dialog stays open. Otherwise the entry is stored, the dialog closes and the schedule
    /// is reloaded.
    /// </summary>
    private async Task SaveModelAsync()
    {
        if (_model is null)
        {
            return;
        }
        if (_modelIsNew && _model.ValidFrom == DateOnly.MinValue)
        {
            _modelError = "Bitte ein Datum angeben.";
            return;
        }
        await Balance.SaveWorkModelAsync(_model);
        // Der Arbeitszeit-Eintrag mit leerem Datum spiegelt sich auf die Felder im Profil.
        if (_model.ValidFrom == DateOnly.MinValue && _user is not null)
        {
            // These changes only update the in-memory User. They reach storage the next time
            // SaveAsync runs.
            _user.TargetSunday = _model.TargetSunday;
            _user.TargetMonday = _model.TargetMonday;
            _user.TargetTuesday = _model.TargetTuesday;
            _user.TargetWednesday = _model.TargetWednesday;
            _user.TargetThursday = _model.TargetThursday;
            _user.TargetFriday = _model.TargetFriday;
            _user.TargetSaturday = _model.TargetSaturday;
            _user.VacationDaysPerYear = _model.VacationDaysPerYear;
        }
        // The dialog is closed before the reload, so the next render shows the refreshed table
        // without the modal.
        _model = null;
        await LoadScheduleAsync();
    }

    /// <summary>
    /// Entries without an Id were never stored, so there is nothing to delete and the method
    /// returns.
    /// </summary>
    private async Task DeleteModelAsync()
    {
        if (_model is null || _model.Id == Guid.Empty)
        {
            return;
        }
        await Balance.DeleteWorkModelAsync(_model.Id);
        _model = null;
        await LoadScheduleAsync();
    }

    /// <summary>
    /// The settings are saved first, so the chosen state is stored before holidays are filled in.
    /// Any other pending edits in the settings object are saved along with it. ApplyAsync returns
    /// how many holidays it added for each year, and the two counts are summed. For example, 10
    /// added for this year and 0 for next year shows "10 Feiertage eingetragen.", while 0 and 0
    /// shows the already-entered message.
    /// </summary>
    private async Task ApplyHolidaysAsync()
    {
        if (_settings is null)
        {
            return;
        }
        await Settings.SaveAsync(_settings);
        var added = await Holidays.ApplyAsync(Fmt.Today.Year, _settings.FederalState);
        added += await Holidays.ApplyAsync(Fmt.Today.Year + 1, _settings.FederalState);
        _holidayResult = added == 0 ? "Alle Feiertage waren schon eingetragen." : $"{added} Feiertage eingetragen.";
    }

    /// <summary>
    /// Does nothing until both settings and user have loaded. Settings are saved before the user,
    /// and only after both finish does _saved show the confirmation.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_settings is null || _user is null)
        {
            return;
        }
        await Settings.SaveAsync(_settings);
        await Me.SaveAsync(_user);
        _saved = true;
    }
}
