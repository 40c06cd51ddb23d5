/*
 * Renders the activities page: a table of activities with their booked minutes and entry counts, a
 * side card for managing activity groups, and two modal dialogs, one for editing and one for
 * merging. The render tree is built by hand, and everything it shows comes from private fields.
 * Each event handler changes those fields, calls CatalogService, and then reloads both lists
 * through LoadAsync so the next render shows stored data. A dialog is open exactly while its field
 * (_edit or _merge) is non-null. Edits are made on a copy, so cancelling leaves the listed item
 * unchanged. A banner set through Show stays until the next call to Show replaces it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

[Route("/taetigkeiten")]
public class Taetigkeiten : ComponentBase
{
    /// <summary>
    /// Filled by dependency injection before OnInitializedAsync runs; the null! initialiser only
    /// silences the nullability warning.
    /// </summary>
    [Inject] private CatalogService Catalog { get; set; } = null!;

    /// <summary>
    /// Each entry pairs an activity with its usage (Minutes, EntryCount). LoadAsync replaces the
    /// whole list rather than patching it.
    /// </summary>
    private List<UsageInfo<Activity>> _items = [];
    private List<ActivityGroup> _groups = [];
    /// <summary>
    /// _filter holds the live search text, _message the page banner, _error the validation text
    /// shown inside the edit dialog, and _newGroup the contents of the new-group input.
    /// </summary>
    private string? _filter, _message, _error, _newGroup;
    /// <summary>
    /// _isNew only switches the edit dialog title between creating and editing.
    /// </summary>
    private bool _showHidden, _isNew, _isError;

    /// <summary>
    /// Working copy built by New or Edit. A non-null value opens the edit dialog, and setting it
    /// back to null closes it.
    /// </summary>
    private Activity? _edit;
    /// <summary>
    /// Source activity of a pending merge. A non-null value opens the merge dialog.
    /// </summary>
    private Activity? _merge;
    /// <summary>
    /// Copy of the group being renamed. The group row whose Id matches this copy is drawn as an
    /// input, so at most one group is editable at a time.
    /// </summary>
    private ActivityGroup? _groupEdit;
    /// <summary>
    /// Id of the chosen merge target. While it is null, the merge button is disabled.
    /// </summary>
    private Guid? _mergeTarget;

    /// <summary>
    /// Evaluated again on every enumeration, so it always reflects the current fields. Hidden items
    /// (ShowInSelection false) pass only when _showHidden is set. A null or whitespace filter
    /// matches everything; otherwise the name must contain the filter case-insensitively. For
    /// example, "rei" matches both "Reise" and "Vorbereitung".
    /// </summary>
    private IEnumerable<UsageInfo<Activity>> Visible => _items
        .Where(u => _showHidden || u.Item.ShowInSelection)
        .Where(u => string.IsNullOrWhiteSpace(_filter)
            || u.Item.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames. Rows built
    /// in the loops reuse the same numbers on every iteration, and with no key set they are matched
    /// by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle places this text in the browser tab title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(2, "Tätigkeiten · Pelsavik")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, " ");

        // Kopfzeile mit Suche und Werkzeugleiste
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Tätigkeiten</h1> ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "toolbar");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "search");
        builder.AddAttribute(11, "placeholder", "Suchen …");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(_filter));
        // Bound to oninput instead of onchange, so every keystroke updates _filter and the table
        // re-filters while the user types. SetUpdatesAttributeName tells the renderer which
        // attribute the binder keeps in sync.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _filter = v, _filter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "check");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "checkbox");
        builder.AddAttribute(19, "checked", BindConverter.FormatValue(_showHidden));
        // Changing this checkbox re-renders the table through Visible, so hidden activities appear
        // or disappear immediately.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _showHidden = v, _showHidden));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(21, " ausgeblendete zeigen");
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn primary");
        // Opens the edit dialog with a fresh, empty activity.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, New));
        builder.AddMarkupContent(26, "+ Tätigkeit");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown after delete or merge. _isError decides between the error style and the ok style.
        if (_message is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "alert " + (_isError ? "error" : "ok"));
            builder.AddContent(29, _message);
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "grid-main-side");

        // Tabelle der Tätigkeiten
        builder.OpenElement(32, "section");
        builder.AddAttribute(33, "class", "card");
        builder.OpenElement(34, "table");
        builder.AddAttribute(35, "class", "table");
        builder.AddMarkupContent(36, "<thead><tr><th>Tätigkeit</th><th>Gruppe</th><th>Eigenschaften</th><th class=\"num\">Gebucht</th><th>Auswahl</th><th></th></tr></thead> ");
        builder.OpenElement(37, "tbody");
        foreach (var usage in Visible)
        {
            var a = usage.Item;
            builder.OpenElement(38, "tr");
            // The is-hidden class can only appear on a row when _showHidden is on, because Visible
            // filters hidden rows out otherwise.
            builder.AddAttribute(39, "class", a.ShowInSelection ? "" : "is-hidden");

            builder.OpenElement(40, "td");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "swatch");
            builder.AddAttribute(43, "style", "background:" + Fmt.ColorFor(a.Color, a.Name));
            builder.CloseElement();
            builder.OpenElement(44, "b");
            builder.AddContent(45, a.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, " ");

            builder.OpenElement(47, "td");
            builder.AddContent(48, a.Group?.Name);
            builder.CloseElement();
            builder.AddMarkupContent(49, " ");

            builder.OpenElement(50, "td");
            if (a.IsProductive)
                builder.AddMarkupContent(51, "<span class=\"tag\">produktiv</span>");
            if (a.IsTravel)
                builder.AddMarkupContent(52, "<span class=\"tag\">Reise</span>");
            // A not-counted activity shows only the warning tag, and its factor is not shown. The
            // factor tag appears only when the activity is counted and the factor differs from 1
            // by more than 0.001. For example, 1.5 renders as "× 1.5" in the current culture,
            // while 1.0004 renders no tag.
            if (!a.IsCounted)
            {
                builder.AddMarkupContent(53, "<span class=\"tag warn\">nicht angerechnet</span>");
            }
            else if (Math.Abs(a.Factor - 1d) > 0.001)
            {
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "tag");
                builder.AddMarkupContent(56, "× ");
                builder.AddContent(57, a.Factor.ToString("0.##"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(58, " ");

            builder.OpenElement(59, "td");
            builder.AddAttribute(60, "class", "num tabular");
            // Booked minutes are formatted by Fmt.H, followed by the number of entries in
            // parentheses.
            builder.AddContent(61, Fmt.H(usage.Minutes));
            builder.AddContent(62, " ");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "muted small");
            builder.AddContent(65, "(");
            builder.AddContent(66, usage.EntryCount);
            builder.AddContent(67, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(68, " ");

            builder.OpenElement(69, "td");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "link");
            // Flips the visibility flag and saves it straight away, without opening the dialog.
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(a)));
            builder.AddContent(73, a.ShowInSelection ? "sichtbar" : "ausgeblendet");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, " ");

            builder.OpenElement(75, "td");
            builder.AddAttribute(76, "class", "num nowrap");
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "class", "icon-btn");
            builder.AddAttribute(79, "title", "Bearbeiten");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(a)));
            builder.AddMarkupContent(81, "✎");
            builder.CloseElement();
            builder.AddMarkupContent(82, " ");
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "class", "icon-btn");
            builder.AddAttribute(85, "title", "Zusammenführen");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Resetting the target here keeps a choice made in an earlier merge dialog from
                // carrying over to this one.
                _merge = a;
                _mergeTarget = null;
            }));
            builder.AddMarkupContent(87, "⇄");
            builder.CloseElement();
            builder.AddMarkupContent(88, " ");
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "class", "icon-btn");
            builder.AddAttribute(91, "title", "Löschen");
            // Deleting is offered only for activities with no bookings. DeleteAsync still handles
            // a refusal from the service.
            builder.AddAttribute(92, "disabled", usage.EntryCount > 0);
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(a)));
            builder.AddMarkupContent(94, "🗑");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, " ");

        // Gruppenverwaltung
        builder.OpenElement(96, "section");
        builder.AddAttribute(97, "class", "card");
        builder.AddMarkupContent(98, "<div class=\"card-head\"><h2>Gruppen</h2></div> ");
        builder.OpenElement(99, "ul");
        builder.AddAttribute(100, "class", "plain-list");
        foreach (var g in _groups)
        {
            builder.OpenElement(101, "li");
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "swatch");
            builder.AddAttribute(104, "style", "background:" + Fmt.ColorFor(g.Color, g.Name));
            builder.CloseElement();
            // Only the row whose Id matches the copy in _groupEdit becomes an input with a confirm
            // button.
            if (_groupEdit?.Id == g.Id)
            {
                builder.OpenElement(105, "input");
                builder.AddAttribute(106, "class", "grow");
                builder.AddAttribute(107, "value", BindConverter.FormatValue(_groupEdit.Name));
                // Writes into the copy only. Nothing is stored until the ✓ button runs
                // SaveGroupAsync.
                builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _groupEdit.Name = v!, _groupEdit.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(109, " ");
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "class", "icon-btn");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGroupAsync));
                builder.AddMarkupContent(113, "✓");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "grow");
                builder.AddContent(116, g.Name);
                builder.CloseElement();
                builder.AddMarkupContent(117, " ");
                builder.OpenElement(118, "button");
                builder.AddAttribute(119, "class", "icon-btn");
                builder.AddAttribute(120, "title", "Umbenennen");
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // The copy carries Id and CreatedUtc over along with the editable fields, so
                    // typing never alters the listed group before it is saved.
                    _groupEdit = new ActivityGroup
                    {
                        Id = g.Id, CreatedUtc = g.CreatedUtc, Name = g.Name, Color = g.Color, Note = g.Note,
                    };
                }));
                builder.AddMarkupContent(122, "✎");
                builder.CloseElement();
                builder.AddMarkupContent(123, " ");
                builder.OpenElement(124, "button");
                builder.AddAttribute(125, "class", "icon-btn");
                builder.AddAttribute(126, "title", "Löschen");
                // Deletes immediately, with no confirmation and no exception handling.
                builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteGroupAsync(g)));
                builder.AddMarkupContent(128, "🗑");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(129, " ");
        builder.OpenElement(130, "form");
        builder.AddAttribute(131, "class", "inline-form");
        // Submitting the form, by button or Enter, runs AddGroupAsync with the bound _newGroup
        // text.
        builder.AddAttribute(132, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddGroupAsync));
        builder.OpenElement(133, "input");
        builder.AddAttribute(134, "placeholder", "Neue Gruppe");
        builder.AddAttribute(135, "value", BindConverter.FormatValue(_newGroup));
        builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _newGroup = v, _newGroup));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(137, " ");
        builder.AddMarkupContent(138, "<button class=\"btn\" type=\"submit\">Hinzufügen</button>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(139, " ");

        // Dialog zum Anlegen und Bearbeiten
        builder.OpenComponent<Modal>(140);
        // Open follows _edit. When the modal reports that it closed, OpenChanged(false) clears
        // _edit and discards the working copy.
        builder.AddComponentParameter(141, "Open", _edit is not null);
        builder.AddComponentParameter(142, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool v) =>
        {
            if (!v) _edit = null;
        }));
        builder.AddComponentParameter(143, "Title", _isNew ? "Neue Tätigkeit" : "Tätigkeit bearbeiten");
        // The method group is converted to a RenderFragment, so the body is rebuilt from the
        // current _edit on each render.
        builder.AddAttribute(144, "ChildContent", (RenderFragment)RenderEditBody);
        builder.AddAttribute(145, "Footer", (RenderFragment)(f =>
        {
            f.AddMarkupContent(146, "<span class=\"spacer\"></span> ");
            f.OpenElement(147, "button");
            f.AddAttribute(148, "class", "btn");
            // Dropping the copy closes the dialog. The listed activity was never modified, so
            // nothing needs to be undone.
            f.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit = null; }));
            f.AddContent(150, "Abbrechen");
            f.CloseElement();
            f.AddMarkupContent(151, " ");
            f.OpenElement(152, "button");
            f.AddAttribute(153, "class", "btn primary");
            f.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            f.AddContent(155, "Speichern");
            f.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(156, " ");

        // Dialog zum Zusammenführen
        builder.OpenComponent<Modal>(157);
        builder.AddComponentParameter(158, "Open", _merge is not null);
        builder.AddComponentParameter(159, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool v) =>
        {
            if (!v) _merge = null;
        }));
        builder.AddComponentParameter(160, "Title", "Tätigkeit zusammenführen");
        builder.AddAttribute(161, "ChildContent", (RenderFragment)RenderMergeBody);
        builder.AddAttribute(162, "Footer", (RenderFragment)(f =>
        {
            f.AddMarkupContent(163, "<span class=\"spacer\"></span> ");
            f.OpenElement(164, "button");
            f.AddAttribute(165, "class", "btn");
            f.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _merge = null; }));
            f.AddContent(167, "Abbrechen");
            f.CloseElement();
            f.AddMarkupContent(168, " ");
            f.OpenElement(169, "button");
            f.AddAttribute(170, "class", "btn primary");
            // Stays disabled until a target is chosen. MergeAsync checks for a null target again
            // before doing anything.
            f.AddAttribute(171, "disabled", _mergeTarget is null);
            f.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MergeAsync));
            f.AddMarkupContent(173, "Zusammenführen");
            f.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the edit form against _edit. The early return covers renders in which the fragment is
    /// invoked while no activity is being edited.
    /// </summary>
    private void RenderEditBody(RenderTreeBuilder b)
    {
        if (_edit is null) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-grid");

        b.OpenElement(2, "label");
        b.AddAttribute(3, "class", "span-2");
        b.AddContent(4, "Name ");
        b.OpenElement(5, "input");
        b.AddAttribute(6, "value", BindConverter.FormatValue(_edit.Name));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _edit.Name = v!, _edit.Name));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(8, " ");

        b.OpenElement(9, "label");
        b.AddMarkupContent(10, "Gruppe ");
        b.OpenElement(11, "select");
        // The binder converts the selected option text to Guid?. The empty first option maps to
        // null, meaning no group.
        b.AddAttribute(12, "value", BindConverter.FormatValue(_edit.GroupId));
        b.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (Guid? v) => _edit.GroupId = v, _edit.GroupId));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(14, "option");
        b.AddAttribute(15, "value");
        b.AddContent(16, "(keine Gruppe)");
        b.CloseElement();
        foreach (var group in _groups)
        {
            b.OpenElement(17, "option");
            b.AddAttribute(18, "value", group.Id);
            b.AddContent(19, group.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(20, " ");

        b.OpenElement(21, "label");
        b.AddMarkupContent(22, "Farbe ");
        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "color-field");
        b.OpenElement(25, "input");
        b.AddAttribute(26, "type", "color");
        // A colour input always needs a value, so ColorValue shows a computed colour when none is
        // stored. Picking a colour stores it explicitly.
        b.AddAttribute(27, "value", BindConverter.FormatValue(ColorValue));
        b.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => ColorValue = v!, ColorValue));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(29, "button");
        b.AddAttribute(30, "class", "link");
        // Clearing Color lets the table fall back to the colour Fmt.ColorFor derives from the
        // name.
        b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit.Color = null; }));
        b.AddContent(32, "automatisch");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(33, " ");

        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "span-2 checks");

        b.OpenElement(36, "label");
        b.AddAttribute(37, "class", "check");
        b.OpenElement(38, "input");
        b.AddAttribute(39, "type", "checkbox");
        b.AddAttribute(40, "checked", BindConverter.FormatValue(_edit.IsProductive));
        b.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _edit.IsProductive = v, _edit.IsProductive));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(42, " produktiv");
        b.CloseElement();
        b.AddMarkupContent(43, " ");

        b.OpenElement(44, "label");
        b.AddAttribute(45, "class", "check");
        b.OpenElement(46, "input");
        b.AddAttribute(47, "type", "checkbox");
        b.AddAttribute(48, "checked", BindConverter.FormatValue(_edit.IsTravel));
        b.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _edit.IsTravel = v, _edit.IsTravel));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(50, " Reisezeit");
        b.CloseElement();
        b.AddMarkupContent(51, " ");

        b.OpenElement(52, "label");
        b.AddAttribute(53, "class", "check");
        b.OpenElement(54, "input");
        b.AddAttribute(55, "type", "checkbox");
        b.AddAttribute(56, "checked", BindConverter.FormatValue(_edit.IsCounted));
        b.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _edit.IsCounted = v, _edit.IsCounted));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(58, " wird auf die Arbeitszeit angerechnet");
        b.CloseElement();
        b.AddMarkupContent(59, " ");

        b.OpenElement(60, "label");
        b.AddAttribute(61, "class", "inline");
        b.AddContent(62, "Faktor ");
        b.OpenElement(63, "input");
        b.AddAttribute(64, "type", "number");
        b.AddAttribute(65, "step", "0.05");
        b.AddAttribute(66, "min", "0");
        b.AddAttribute(67, "max", "5");
        b.AddAttribute(68, "class", "w-sm");
        // Formats and parses with the invariant culture, so the number input always sees a '.'
        // decimal separator whatever the UI culture is. The min, max and step attributes only
        // guide the browser; the binder accepts any value that parses.
        b.AddAttribute(69, "value", BindConverter.FormatValue(_edit.Factor, CultureInfo.InvariantCulture));
        b.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => _edit.Factor = v, _edit.Factor, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.AddMarkupContent(71, " ");

        b.OpenElement(72, "label");
        b.AddAttribute(73, "class", "span-2 check");
        b.OpenElement(74, "input");
        b.AddAttribute(75, "type", "checkbox");
        b.AddAttribute(76, "checked", BindConverter.FormatValue(_edit.ShowInSelection));
        b.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _edit.ShowInSelection = v, _edit.ShowInSelection));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(78, " in der Auswahl im Tray anzeigen");
        b.CloseElement();

        b.CloseElement();
        b.AddMarkupContent(79, " ");
        b.AddMarkupContent(80, "<p class=\"muted small\">Die Eigenschaften gelten für neue Buchungen. Bestehende Buchungen behalten ihre Werte und lassen sich einzeln ändern.</p>");

        // Set by SaveAsync when the service rejects the activity, and cleared again whenever New
        // or Edit opens the dialog.
        if (_error is not null)
        {
            b.OpenElement(81, "div");
            b.AddAttribute(82, "class", "alert error");
            b.AddContent(83, _error);
            b.CloseElement();
        }
    }

    /// <summary>
    /// Offers every loaded activity except the source as a target. The list comes from _items
    /// rather than Visible, so hidden activities are offered too and the search filter does not
    /// apply.
    /// </summary>
    private void RenderMergeBody(RenderTreeBuilder b)
    {
        if (_merge is null) return;

        b.OpenElement(0, "p");
        b.AddContent(1, "Alle Buchungen von ");
        b.OpenElement(2, "b");
        b.AddContent(3, _merge.Name);
        b.CloseElement();
        b.AddMarkupContent(4, " werden auf die gewählte Tätigkeit umgebucht, danach wird ");
        b.OpenElement(5, "b");
        b.AddContent(6, _merge.Name);
        b.CloseElement();
        b.AddMarkupContent(7, " gelöscht.");
        b.CloseElement();
        b.AddMarkupContent(8, " ");

        b.OpenElement(9, "label");
        b.AddMarkupContent(10, "Ziel-Tätigkeit ");
        b.OpenElement(11, "select");
        b.AddAttribute(12, "value", BindConverter.FormatValue(_mergeTarget));
        b.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (Guid? v) => _mergeTarget = v, _mergeTarget));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(14, "option");
        b.AddAttribute(15, "value");
        b.AddMarkupContent(16, "bitte wählen …");
        b.CloseElement();
        foreach (var candidate in _items.Where(x => x.Item.Id != _merge.Id))
        {
            b.OpenElement(17, "option");
            b.AddAttribute(18, "value", candidate.Item.Id);
            b.AddContent(19, candidate.Item.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Loads data once when the component first initialises. Later reloads happen only after user
    /// actions.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Loads activities first, then groups, one after the other, replacing both lists. Every
    /// mutating handler calls this afterwards so the table and the group list match storage.
    /// </summary>
    private async Task LoadAsync()
    {
        _items = await Catalog.GetActivityUsageAsync();
        _groups = await Catalog.GetGroupsAsync();
    }

    /// <summary>
    /// With no stored colour, the getter computes one from the name; for example, Color null and
    /// Name "Reise" give Fmt.ColorFor(null, "Reise"). The setter does nothing when no activity is
    /// being edited.
    /// </summary>
    private string ColorValue
    {
        get => _edit?.Color ?? Fmt.ColorFor(null, _edit?.Name ?? "");
        set { if (_edit is not null) _edit.Color = value; }
    }

    /// <summary>
    /// The new Activity starts with whatever defaults its type defines.
    /// </summary>
    private void New()
    {
        _isNew = true;
        _edit = new Activity();
        _error = null;
    }

    /// <summary>
    /// Copies the activity field by field so the dialog never touches the listed instance. Only
    /// GroupId is carried over, not the Group reference, so the group column shows the stored group
    /// until a reload.
    /// </summary>
    private void Edit(Activity a)
    {
        _isNew = false;
        _edit = new Activity
        {
            Id = a.Id, CreatedUtc = a.CreatedUtc, Name = a.Name, GroupId = a.GroupId,
            IsProductive = a.IsProductive, IsTravel = a.IsTravel, IsCounted = a.IsCounted,
            Factor = a.Factor, Color = a.Color, ShowInSelection = a.ShowInSelection,
        };
        _error = null;
    }

    /// <summary>
    /// On success, clearing _edit closes the dialog before the reload. An ArgumentException keeps
    /// the dialog open and shows its message through _error. Any other exception propagates.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_edit is null) return;
        try
        {
            await Catalog.SaveActivityAsync(_edit);
            _edit = null;
            await LoadAsync();
        }
        catch (ArgumentException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Reuses Edit to build a copy, which also resets _isNew and _error, then saves the copy with
    /// the flag inverted from the listed item's value. _edit is cleared again straight away, so no
    /// dialog stays open. Exceptions are not caught.
    /// </summary>
    private async Task ToggleAsync(Activity a)
    {
        Edit(a);
        _edit!.ShowInSelection = !a.ShowInSelection;
        await Catalog.SaveActivityAsync(_edit);
        _edit = null;
        await LoadAsync();
    }

    /// <summary>
    /// A refusal from the service arrives as an InvalidOperationException and is shown in the error
    /// banner. A successful delete shows a confirmation and then reloads.
    /// </summary>
    private async Task DeleteAsync(Activity a)
    {
        try
        {
            await Catalog.DeleteActivityAsync(a.Id);
            Show($"Tätigkeit „{a.Name}“ gelöscht.");
            await LoadAsync();
        }
        catch (InvalidOperationException ex) { Show(ex.Message, true); }
    }

    private async Task MergeAsync()
    {
        if (_merge is null || _mergeTarget is null) return;
        // The name is captured first because _merge is cleared before the message is built.
        var merged = _merge.Name;
        await Catalog.MergeActivitiesAsync(_merge.Id, _mergeTarget.Value);
        _merge = null;
        Show($"Tätigkeit „{merged}“ wurde zusammengeführt.");
        await LoadAsync();
    }

    /// <summary>
    /// Blank or whitespace-only names are ignored. A new group is saved with only its Name set, and
    /// the input is then emptied.
    /// </summary>
    private async Task AddGroupAsync()
    {
        if (string.IsNullOrWhiteSpace(_newGroup)) return;
        await Catalog.SaveGroupAsync(new ActivityGroup { Name = _newGroup });
        _newGroup = null;
        await LoadAsync();
    }

    /// <summary>
    /// Saves the renamed copy, clears _groupEdit so the row returns to plain text, and reloads the
    /// list.
    /// </summary>
    private async Task SaveGroupAsync()
    {
        if (_groupEdit is null) return;
        await Catalog.SaveGroupAsync(_groupEdit);
        _groupEdit = null;
        await LoadAsync();
    }

    /// <summary>
    /// Removes the group by Id through the service and reloads both lists.
    /// </summary>
    private async Task DeleteGroupAsync(ActivityGroup g)
    {
        await Catalog.DeleteGroupAsync(g.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Only this method sets the banner, so a message stays visible until the next call replaces
    /// it.
    /// </summary>
    private void Show(string msg, bool error = false)
    {
        _message = msg;
        _isError = error;
    }
}
