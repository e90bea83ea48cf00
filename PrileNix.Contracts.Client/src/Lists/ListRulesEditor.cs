/*
 * Edits an ordered list of formatting rules in place, listing each rule with a styled sample, its
 * target column and a readable condition, plus buttons to toggle, reorder, remove or edit it.
 * Editing goes through one modal dialog backed by a mutable Draft. Edit fills the draft from a
 * rule or from defaults, the form binds every field to it, and Save turns it into a new ListRule
 * that replaces the rule or is appended to Rules. A condition is either empty (Always), text
 * composed from field, operator and value by Condition() and Literal(), or free expression text.
 * Any non-Always condition must pass ListExpression parsing and FieldOf lookup in Check before it
 * can be saved. Header and FieldOf, supplied by the parent, turn column paths into labels and
 * field metadata for display, value pickers and validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Lists;
using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace PrileNix.Contracts.Client.Lists;

public partial class ListRulesEditor : ComponentBase
{
    /// <summary>
    /// Localizer for all UI text. Indexing with extra arguments, as in Check, formats the resource
    /// with them, and results become strings through LocalizedString's implicit conversion.
    /// </summary>
    [Inject] IStringLocalizer L { get; set; } = default!;

    /// <summary>Edytowany zbiór, oceniane kolejno, kolejność należy do niego.</summary>
    [Parameter, EditorRequired] public List<ListRule> Rules { get; set; } = [];
    /// <summary>Kolumny, do których odnoszą się reguły, w kolejności wyboru.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<string> Columns { get; set; } = [];
    /// <summary>Nazwa kolumny.</summary>
    [Parameter, EditorRequired] public Func<string, string> Header { get; set; } = p => p;
    /// <summary>Pole po ścieżce.</summary>
    [Parameter, EditorRequired] public Func<string, ListFieldDto?> FieldOf { get; set; } = _ => null;

    /// <summary>
    /// True while the modal dialog is shown. Edit sets it; Save, Cancel and the dialog's own close
    /// (through the Visible binding) clear it.
    /// </summary>
    bool _open;
    /// <summary>
    /// Index into Rules of the rule being edited, or null when the dialog adds a new rule. Save
    /// uses it to choose between replacing and appending, and the dialog header uses it to choose
    /// its title.
    /// </summary>
    int? _editing;
    /// <summary>
    /// Localized validation message shown in the dialog, or null when there is none. A non-null
    /// value stops Save and replaces the condition preview.
    /// </summary>
    string? _error;
    /// <summary>
    /// Form state for the open dialog. Edit replaces it wholesale, so nothing from a previous edit
    /// carries into the next one.
    /// </summary>
    Draft _draft = new();

    /// <summary>
    /// Target choices: the empty value comes first and stands for the whole row, followed by every
    /// column in Columns order, labeled through Header. Save maps the empty value to a null column.
    /// </summary>
    List<Option> TargetOptions()
        => [new Option("", L["Lists.Rule.WholeRow"]), .. Columns.Select(c => new Option(c, Header(c)))];

    /// <summary>
    /// Field choices for Simple mode: the same columns without the whole-row entry, because a
    /// comparison needs an actual field.
    /// </summary>
    List<Option> FieldOptions()
        => Columns.Select(c => new Option(c, Header(c))).ToList();

    /// <summary>
    /// Turns a stored condition into display text for the rule list.
    /// </summary>
    string Condition(string? condition)
    {
        // A blank condition is shown as the localized Always text, which matches how Save stores
        // Always as a null condition.
        if (string.IsNullOrWhiteSpace(condition)) return L["Lists.Rule.Always"];
        // Text that no longer parses is shown raw, so the user can still see it and fix it.
        if (!ListExpression.TryParse(condition, out var parsed, out _)) return condition;
        // Describe receives a path-to-label mapper. Known paths show their column header and
        // unknown paths stay raw, so a condition that names a field FieldOf does not know still
        // renders.
        return parsed.Describe(path => FieldOf(path) is null ? path : Header(path));
    }

    /// <summary>
    /// A null column is a whole-row rule, the same case that the empty target option produces in
    /// the form.
    /// </summary>
    string Target(string? column) => column is null ? L["Lists.Rule.WholeRow"] : Header(column);

    /// <summary>
    /// Only these four operators are complete without a right-hand value. The form hides the value
    /// field for them, and Condition() writes their text without calling Literal(). Every other
    /// operator, including the default Equal, needs a value.
    /// </summary>
    static bool NeedsValue(SimpleOperator op) => op is not (SimpleOperator.Empty or SimpleOperator.NotEmpty or SimpleOperator.BeforeToday or SimpleOperator.AfterToday);

    /// <summary>Fiksowane wartości pola (tak/nie, katalog), lub brak, gdy wolno wpisać dowolną.</summary>
    List<Option>? ValueOptions()
    {
        // The field selected in Simple mode. It is null when no field is chosen or when FieldOf
        // does not know the path.
        var field = _draft.Field is { } path ? FieldOf(path) : null;
        // Boolean fields get a fixed yes/no pair. Their values are the two tokens that Literal()
        // writes unquoted.
        if (field?.Type == ListFieldType.Boolean)
            return [new("prawda", L["Common.Yes"]), new("fałsz", L["Common.No"])];
        // Fields with a non-empty catalog offer exactly those values. With a ValuePrefix, the
        // visible text is the resource at prefix plus value; otherwise it is the value itself.
        // Returning null makes the form show a free text box instead of a dropdown.
        return field?.Values is { Count: > 0 } values ? values.Select(v => new Option(v, field.ValuePrefix is { } prefix ? L[prefix + v] : v)).ToList() : null;
    }

    /// <summary>
    /// Placeholder for the free value box, showing the current culture's number or short-date
    /// format so typed values match what Literal() parses. For example, 1234.5 formatted with N2
    /// gives "1,234.50" in en-US. It is empty for other types or when no known field is selected.
    /// </summary>
    string ValueHint() => _draft.Field is { } path && FieldOf(path) is { Type: var type } ? type switch
    {
        ListFieldType.Number => 1234.5m.ToString("N2", CultureInfo.CurrentCulture),
        ListFieldType.Date => new DateTime(2026, 12, 31).ToString("d", CultureInfo.CurrentCulture),
        _ => "",
    } : "";

    /// <summary>
    /// Moves a rule by offset places; the arrow buttons pass -1 or +1. Those buttons are disabled
    /// on the first and last row, which keeps index + offset inside the list.
    /// </summary>
    void Move(int index, int offset)
    {
        // Keep a reference to the rule before removing it, so it can be reinserted.
        var rule = Rules[index];
        Rules.RemoveAt(index);
        // The insert position counts from the shortened list. For example, with [A, B, C], Move(2,
        // -1) removes C, leaving [A, B], then inserts at 1, giving [A, C, B].
        Rules.Insert(index + offset, rule);
    }

    /// <summary>
    /// Runs on every keystroke in the expression box, so validation feedback appears while typing
    /// rather than only on Save.
    /// </summary>
    void OnExpressionInput(InputEventArgs args)
    {
        // Written here as well as through the ValueChanged binding, so the draft holds the latest
        // text at once for Condition() and the preview.
        _draft.Expression = args.Value;
        // Checks the untrimmed text. Save checks again on the trimmed text it gets from
        // Condition().
        _error = Check(args.Value);
    }

    /// <summary>Warunek złożony z pól formularza: ta sama wartość do zapisu i do podglądu.</summary>
    string Condition()
    {
        // Always mode stores no condition; Save turns the empty string into null.
        if (_draft.Mode == ConditionMode.Always) return "";
        // Expression mode takes the user's text unchanged apart from trimming.
        if (_draft.Mode == ConditionMode.Expression) return _draft.Expression?.Trim() ?? "";
        // Simple mode with no field chosen yields an empty condition, which Check reports as the
        // empty-condition error on Save.
        if (_draft.Field is not { Length: > 0 } field) return "";
        // Builds expression text from field path, operator and literal. For example, path p with
        // Greater on a Number field and value "100" becomes "p > " followed by
        // ListExpression.Literal(100). The four value-free operators ignore Value entirely.
        return _draft.Operator switch
        {
            SimpleOperator.Empty => $"{field} jest pusty",
            SimpleOperator.NotEmpty => $"{field} jest niepusty",
            SimpleOperator.BeforeToday => $"{field} < dziś()",
            SimpleOperator.AfterToday => $"{field} > dziś()",
            SimpleOperator.Contains => $"{field} zawiera {Literal()}",
            SimpleOperator.NotContains => $"{field} nie zawiera {Literal()}",
            SimpleOperator.StartsWith => $"{field} zaczyna się od {Literal()}",
            var op => $"{field} {Symbol(op)} {Literal()}",
        };
    }

    /// <summary>
    /// Comparison symbols for operators that reach the last arm of Condition(). Equal, and any
    /// operator not listed, falls to "=".
    /// </summary>
    static string Symbol(SimpleOperator op) => op switch
    {
        SimpleOperator.NotEqual => "<>",
        SimpleOperator.Less => "<",
        SimpleOperator.LessOrEqual => "<=",
        SimpleOperator.Greater => ">",
        SimpleOperator.GreaterOrEqual => ">=",
        _ => "=",
    };

    /// <summary>
    /// Writes the draft's Value as an expression literal that matches the selected field's type. It
    /// falls back to a quoted string whenever the type is unknown or parsing fails.
    /// </summary>
    string Literal()
    {
        // Trimmed so stray spaces do not end up inside the literal. A null value becomes the empty
        // string, which is quoted as empty text.
        var value = _draft.Value?.Trim() ?? "";
        // With no field or an unknown field the type is null and the value is quoted. Boolean
        // values pass through unquoted only if they are one of the two tokens. Numbers parse with
        // the current culture and NumberStyles.Number, which allows group separators, so in en-US
        // "1,234.5" becomes 1234.5. A number or date that fails to parse is quoted as text rather
        // than rejected.
        return (_draft.Field is { } path ? FieldOf(path) : null)?.Type switch
        {
            ListFieldType.Boolean => (value == "prawda" || value == "fałsz") ? value : ListExpression.Quote(value),
            ListFieldType.Number when decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var number) => ListExpression.Literal(number),
            ListFieldType.Date when DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) => ListExpression.Literal(date),
            _ => ListExpression.Quote(value),
        };
    }

    /// <summary>
    /// Returns null when the condition is acceptable, or a localized message otherwise. It checks
    /// emptiness, then syntax, then field names, and stops at the first failure.
    /// </summary>
    string? Check(string? condition)
    {
        // Empty text is accepted only in Always mode; in the other modes it is an error.
        if (string.IsNullOrWhiteSpace(condition)) return _draft.Mode == ConditionMode.Always ? null : L["Lists.Rule.Error.empty"].Value;
        // Each parser error code maps to its own resource key. The position is shifted by one so
        // the message counts from 1, and a missing detail becomes empty text.
        if (!ListExpression.TryParse(condition, out var parsed, out var error)) return L["Lists.Rule.Error." + error.Code, error.Position + 1, error.Detail ?? ""];
        // Every path the parsed expression references must be known to FieldOf. The first unknown
        // path, in Paths order, is the one reported.
        var unknown = parsed.Paths.FirstOrDefault(p => FieldOf(p) is null);
        return unknown is null ? null : L["Lists.Rule.Error.unknown_field", unknown].Value;
    }

    /// <summary>
    /// Builds the stored style from the draft. Badge color and icon apply only to a targeted
    /// column: for a whole-row rule (empty Target) the badge is null and the icon is None even if
    /// set in the form. The badge is also null whenever AsBadge is off.
    /// </summary>
    static ListRuleStyle StyleOf(Draft draft) => new(draft.Text, draft.Background, draft.Bold, draft.Italic,
        draft.AsBadge && draft.Target.Length > 0 ? draft.BadgeColor : null,
        draft.Target.Length > 0 ? draft.Icon : ListRuleIcon.None);

    /// <summary>
    /// Opens the dialog on the rule at index, or on a blank draft (null) to add one. A stored
    /// condition comes back as an expression; a blank one as Always.
    /// </summary>
    void Edit(int? index)
    {
        // Error and draft are reset first, so adding (a null index) starts from Draft defaults:
        // Simple mode, Equal operator, enabled, gray badge, max length 30.
        _editing = index;
        _error = null;
        _draft = new Draft();
        if (index is { } i)
        {
            var rule = Rules[i];
            // A rule with no style is edited as a default ListRuleStyle.
            var style = rule.Style ?? new ListRuleStyle();
            // A stored condition is not split back into field, operator and value: any non-blank
            // condition reopens in Expression mode. Key is carried over so the saved rule keeps
            // it, and a missing MaxLength falls back to 30.
            _draft = new Draft
            {
                Target = rule.Column ?? "",
                Mode = string.IsNullOrWhiteSpace(rule.Condition) ? ConditionMode.Always : ConditionMode.Expression,
                Expression = rule.Condition,
                Text = style.Text, Background = style.Background, Bold = style.Bold, Italic = style.Italic,
                AsBadge = style.Badge is not null, BadgeColor = style.Badge ?? ListRuleColor.Gray, Icon = style.Icon,
                Format = rule.Format, MaxLength = rule.MaxLength ?? 30,
                Enabled = rule.Enabled, Stop = rule.Stop, Key = rule.Key,
            };
        }
        // Opened last, after the draft is complete, so the dialog renders with the loaded values.
        _open = true;
    }

    void Save()
    {
        // The condition is composed from the current mode, so what gets saved matches the preview
        // shown under the form.
        var condition = Condition();
        // Always mode skips validation; the other modes check the composed text. For example,
        // Simple mode with no field gives "" and the empty-condition error.
        _error = _draft.Mode == ConditionMode.Always ? null : Check(condition);
        // On error the dialog stays open with the message shown, and Rules is left untouched.
        if (_error is not null) return;
        // An empty target means a whole-row rule.
        var targeted = _draft.Target.Length > 0;
        // Whole-row rules store a null column and the Default format. MaxLength is kept only for a
        // targeted Thumbnail format, and an empty condition is stored as null.
        var rule = new ListRule(
            targeted ? _draft.Target : null,
            condition.Length > 0 ? condition : null,
            StyleOf(_draft),
            targeted ? _draft.Format : ListValueFormat.Default,
            targeted && _draft.Format == ListValueFormat.Thumbnail ? _draft.MaxLength : null,
            _draft.Enabled, _draft.Stop, _draft.Key);
        // When editing, the rule is replaced in place and keeps its position; a new rule is
        // appended at the end of the list.
        if (_editing is { } index) Rules[index] = rule;
        else Rules.Add(rule);
        // Closes only after a successful save. The draft is left as is and rebuilt by the next
        // Edit.
        _open = false;
    }

    /// <summary>
    /// Maps a style to CSS classes. Non-default text and background colors each give one class,
    /// named from the enum member in lower case (Gray gives "app-rule-fg-gray"), and bold and
    /// italic add their own classes. Badge and icon produce no classes here; the dialog preview
    /// draws them separately.
    /// </summary>
    static IEnumerable<string> Classes(ListRuleStyle? style)
    {
        // No style means no classes, so the preview span keeps only its base class.
        if (style is null) yield break;
        if (style.Text != ListRuleColor.Default) yield return "app-rule-fg-" + style.Text.ToString().ToLowerInvariant();
        if (style.Background != ListRuleColor.Default) yield return "app-rule-bg-" + style.Background.ToString().ToLowerInvariant();
        if (style.Bold) yield return "app-rule-bold";
        if (style.Italic) yield return "app-rule-italic";
    }

    /// <summary>
    /// Sample text for a row: the generic sample for the Default format, otherwise the localized
    /// format name from a key built from the enum member.
    /// </summary>
    string Sample(ListRule rule) => rule.Format == ListValueFormat.Default ? L["Lists.Rule.Sample"] : L["Enum.ListValueFormat." + rule.Format];

    /// <summary>
    /// Renders the rule list, the toolbar and the edit dialog. Sequence numbers are fixed per
    /// position in the markup and repeat across loop iterations, as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // An empty list shows a message instead of an empty ol.
        if (Rules.Count == 0)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "app-message");
            __builder.AddContent(2, L["Lists.Rules.None"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(3, "ol");
            __builder.AddAttribute(4, "class", "app-chooser-selected");
            // One li per rule, in list order.
            for (int i = 0; i < Rules.Count; i++)
            {
                // Local copy of the loop variable, so each button's lambda captures its own row
                // index rather than the final value of i.
                var index = i;
                var rule = Rules[index];
            __builder.OpenElement(5, "li");
            // Disabled rules stay listed but get the inactive class.
            __builder.AddAttribute(6, "class", rule.Enabled ? "" : "app-inactive");
            __builder.OpenElement(7, "span");
            __builder.OpenComponent<SfCheckBox<bool>>(8);
            __builder.AddComponentParameter(9, "Checked", TypeCheck(rule.Enabled));
            // Toggling replaces the record with a copy that differs only in Enabled, so it keeps
            // its position and every other setting.
            __builder.AddComponentParameter(10, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool on) => { Rules[index] = rule with { Enabled = on }; }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(11, "\n                    ");
            __builder.OpenElement(12, "span");
            // The row sample carries the rule's style classes.
            __builder.AddAttribute(13, "class", "app-rule-preview " + string.Join(' ', Classes(rule.Style)));
            __builder.AddContent(14, Sample(rule));
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n                    ");
            __builder.OpenElement(16, "strong");
            __builder.AddContent(17, Target(rule.Column));
            __builder.CloseElement();
            __builder.AddMarkupContent(18, ":\n                    ");
            __builder.OpenElement(19, "span");
            // The raw condition appears as a tooltip over the readable description.
            __builder.AddAttribute(20, "title", rule.Condition);
            __builder.AddContent(21, Condition(rule.Condition));
            __builder.CloseElement();
            // Rules with Stop set show the localized stop label in parentheses.
            if (rule.Stop) { __builder.OpenElement(22, "small"); __builder.AddAttribute(23, "class", "app-message"); __builder.AddContent(24, " ("); __builder.AddContent(25, L["Lists.Rule.Stop"]); __builder.AddContent(26, ")"); __builder.CloseElement(); }
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\n                ");
            __builder.OpenElement(28, "span");
            __builder.AddAttribute(29, "class", "app-actions");
            __builder.OpenComponent<SfButton>(30);
            __builder.AddComponentParameter(31, "CssClass", "e-small e-flat");
            __builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(index)));
            __builder.AddAttribute(33, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(34, L["Common.Edit"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(35, "\n                    ");
            __builder.OpenComponent<SfButton>(36);
            __builder.AddComponentParameter(37, "CssClass", "e-small e-flat");
            // Up is disabled on the first row, so Move never inserts at -1.
            __builder.AddComponentParameter(38, "Disabled", TypeCheck(index == 0));
            __builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(index, -1)));
            __builder.AddAttribute(40, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(41, L["Lists.MoveUp"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(42, "\n                    ");
            __builder.OpenComponent<SfButton>(43);
            __builder.AddComponentParameter(44, "CssClass", "e-small e-flat");
            // Down is disabled on the last row, so Move never inserts past the end.
            __builder.AddComponentParameter(45, "Disabled", TypeCheck(index == Rules.Count - 1));
            __builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(index, 1)));
            __builder.AddAttribute(47, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(48, L["Lists.MoveDown"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(49, "\n                    ");
            __builder.OpenComponent<SfButton>(50);
            __builder.AddComponentParameter(51, "CssClass", "e-small e-flat");
            // Removes at once, without confirmation; later rows shift up one place.
            __builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rules.RemoveAt(index)));
            __builder.AddAttribute(53, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(54, L["Lists.Remove"]);
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "app-toolbar");
        __builder.OpenComponent<SfButton>(57);
        __builder.AddComponentParameter(58, "CssClass", "e-small");
        // Adding is disabled once the list holds 30 rules; existing rules can still be edited.
        __builder.AddComponentParameter(59, "Disabled", TypeCheck((Rules.Count >= 30)));
        // A null index opens the dialog in add mode.
        __builder.AddComponentParameter(60, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(null)));
        __builder.AddAttribute(61, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(62, L["Lists.Rules.Add"]);
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(63, "\n    ");
        __builder.OpenElement(64, "span");
        __builder.AddAttribute(65, "class", "app-message");
        __builder.AddContent(66, L["Lists.Rules.Hint"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(67, "\n\n");
        __builder.OpenComponent<SfDialog>(68);
        __builder.AddComponentParameter(69, "IsModal", TypeCheck(true));
        __builder.AddComponentParameter(70, "Width", "640px");
        __builder.AddComponentParameter(71, "ShowCloseIcon", TypeCheck(true));
        __builder.AddComponentParameter(72, "Visible", TypeCheck(_open));
        // Two-way binding: closing with the close icon writes false into _open, the same result as
        // Cancel.
        __builder.AddComponentParameter(73, "VisibleChanged", EventCallback.Factory.Create<bool>(this, CreateInferredEventCallback(this, __value => _open = __value, _open)));
        __builder.AddAttribute(74, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<DialogTemplates>(75);
            __builder2.AddAttribute(76, "Header", (RenderFragment)((__builder3) =>
            {
                // The title follows _editing: the add title when it is null, the edit title
                // otherwise.
                __builder3.AddContent(77, L[_editing is null ? "Lists.Rules.Add" : "Lists.Rule.Edit"]);
            }));
            __builder2.AddAttribute(78, "Content", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenElement(79, "div");
                __builder3.AddAttribute(80, "class", "app-form-columns");
                __builder3.OpenElement(81, "div");
                __builder3.AddAttribute(82, "class", "app-field");
                __builder3.OpenElement(83, "label");
                __builder3.AddAttribute(84, "class", "app-label");
                __builder3.AddContent(85, L["Lists.Rule.Target"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(86, "\n                    ");
                __builder3.OpenComponent<SfDropDownList<string, Option>>(87);
                // The target dropdown binds to _draft.Target, where the empty string is the
                // whole-row option.
                __builder3.AddComponentParameter(88, "DataSource", TypeCheck<IEnumerable<Option>>(TargetOptions()));
                __builder3.AddComponentParameter(89, "Value", TypeCheck(_draft.Target));
                __builder3.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, CreateInferredEventCallback(this, __value => _draft.Target = __value, _draft.Target)));
                __builder3.AddComponentParameter(91, "ValueExpression", TypeCheck<Expression<Func<string>>>(() => _draft.Target));
                __builder3.AddAttribute(92, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<DropDownListFieldSettings>(93);
                    // These strings name Option's Value and Text properties so the dropdown knows
                    // which members to read. Renaming Option's properties requires changing them
                    // here and in the other two dropdowns.
                    __builder4.AddComponentParameter(94, "Value", TypeCheck("Value"));
                    __builder4.AddComponentParameter(95, "Text", TypeCheck("Text"));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(96, "\n                ");
                __builder3.OpenElement(97, "div");
                __builder3.AddAttribute(98, "class", "app-field");
                __builder3.OpenElement(99, "label");
                __builder3.AddAttribute(100, "class", "app-label");
                __builder3.AddContent(101, L["Lists.Rule.Condition"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(102, "\n                    ");
                // Changing the mode re-renders the section below it. Values entered in other modes
                // stay in the draft, but Condition() reads only the current mode.
                __builder3.OpenComponent<EnumDropDown<ConditionMode>>(103);
                __builder3.AddComponentParameter(104, "Value", TypeCheck(_draft.Mode));
                __builder3.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<ConditionMode>(this, CreateInferredEventCallback(this, __value => _draft.Mode = __value, _draft.Mode)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
                // Simple mode: field, operator and, when needed, a value.
                if (_draft.Mode == ConditionMode.Simple)
                {
                __builder3.OpenElement(106, "div");
                __builder3.AddAttribute(107, "class", "app-form-columns");
                __builder3.OpenElement(108, "div");
                __builder3.AddAttribute(109, "class", "app-field");
                __builder3.OpenElement(110, "label");
                __builder3.AddAttribute(111, "class", "app-label");
                __builder3.AddContent(112, L["Lists.Rule.Field"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(113, "\n                        ");
                __builder3.OpenComponent<SfDropDownList<string, Option>>(114);
                __builder3.AddComponentParameter(115, "DataSource", TypeCheck<IEnumerable<Option>>(FieldOptions()));
                __builder3.AddComponentParameter(116, "Value", TypeCheck(_draft.Field));
                __builder3.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<string>(this, CreateInferredEventCallback(this, __value => _draft.Field = __value, _draft.Field)));
                __builder3.AddComponentParameter(118, "ValueExpression", TypeCheck<Expression<Func<string>>>(() => _draft.Field));
                __builder3.AddAttribute(119, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<DropDownListFieldSettings>(120);
                    __builder4.AddComponentParameter(121, "Value", TypeCheck("Value"));
                    __builder4.AddComponentParameter(122, "Text", TypeCheck("Text"));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(123, "\n                    ");
                __builder3.OpenElement(124, "div");
                __builder3.AddAttribute(125, "class", "app-field");
                __builder3.OpenElement(126, "label");
                __builder3.AddAttribute(127, "class", "app-label");
                __builder3.AddContent(128, L["Lists.Rule.Operator"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(129, "\n                        ");
                __builder3.OpenComponent<EnumDropDown<SimpleOperator>>(130);
                __builder3.AddComponentParameter(131, "Value", TypeCheck(_draft.Operator));
                __builder3.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<SimpleOperator>(this, CreateInferredEventCallback(this, __value => _draft.Operator = __value, _draft.Operator)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
            // The value row appears only for operators that need a right-hand side.
            if (NeedsValue(_draft.Operator))
            {
                __builder3.OpenElement(133, "div");
                __builder3.AddAttribute(134, "class", "app-field");
                __builder3.OpenElement(135, "label");
                __builder3.AddAttribute(136, "class", "app-label");
                __builder3.AddContent(137, L["Lists.Rule.Value"]);
                __builder3.CloseElement();
                    // Fields with fixed values get a dropdown; all others get a free text box.
                    if (ValueOptions() is { } values)
                    {
                        __builder3.OpenComponent<SfDropDownList<string, Option>>(138);
                        __builder3.AddComponentParameter(139, "DataSource", TypeCheck<IEnumerable<Option>>(values));
                        __builder3.AddComponentParameter(140, "Value", TypeCheck(_draft.Value));
                        __builder3.AddComponentParameter(141, "ValueChanged", EventCallback.Factory.Create<string>(this, CreateInferredEventCallback(this, __value => _draft.Value = __value, _draft.Value)));
                        __builder3.AddComponentParameter(142, "ValueExpression", TypeCheck<Expression<Func<string>>>(() => _draft.Value));
                        __builder3.AddAttribute(143, "ChildContent", (RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<DropDownListFieldSettings>(144);
                            __builder4.AddComponentParameter(145, "Value", TypeCheck("Value"));
                            __builder4.AddComponentParameter(146, "Text", TypeCheck("Text"));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }
                    else
                    {
                        __builder3.OpenComponent<SfTextBox>(147);
                        // The placeholder shows the culture format that Literal() expects.
                        __builder3.AddComponentParameter(148, "Placeholder", TypeCheck(ValueHint()));
                        __builder3.AddComponentParameter(149, "Value", TypeCheck(_draft.Value));
                        __builder3.AddComponentParameter(150, "ValueChanged", EventCallback.Factory.Create<string>(this, CreateInferredEventCallback(this, __value => _draft.Value = __value, _draft.Value)));
                        __builder3.AddComponentParameter(151, "ValueExpression", TypeCheck<Expression<Func<string>>>(() => _draft.Value));
                        __builder3.CloseComponent();
                    }
                __builder3.CloseElement();
            }
                __builder3.CloseElement();
                }
                else if (_draft.Mode == ConditionMode.Expression)
                {
                __builder3.OpenElement(152, "div");
                __builder3.AddAttribute(153, "class", "app-field");
                __builder3.OpenElement(154, "label");
                __builder3.AddAttribute(155, "class", "app-label");
                __builder3.AddContent(156, L["Lists.Rule.Expression"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(157, "\n                    ");
                __builder3.OpenComponent<SfTextBox>(158);
                __builder3.AddComponentParameter(159, "Multiline", TypeCheck(true));
                __builder3.AddComponentParameter(160, "Placeholder", TypeCheck((string)L["Lists.Rule.ExpressionHint"]));
                // Input fires on each keystroke and runs OnExpressionInput for validation while
                // typing; ValueChanged keeps the binding in step.
                __builder3.AddComponentParameter(161, "Input", TypeCheck(EventCallback.Factory.Create<InputEventArgs>(this, OnExpressionInput)));
                __builder3.AddComponentParameter(162, "Value", TypeCheck(_draft.Expression));
                __builder3.AddComponentParameter(163, "ValueChanged", EventCallback.Factory.Create<string>(this, CreateInferredEventCallback(this, __value => _draft.Expression = __value, _draft.Expression)));
                __builder3.AddComponentParameter(164, "ValueExpression", TypeCheck<Expression<Func<string>>>(() => _draft.Expression));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(165, "\n                    ");
                __builder3.OpenElement(166, "div");
                __builder3.AddAttribute(167, "class", "app-message");
                __builder3.AddContent(168, L["Lists.Rule.ExpressionHelp"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                }
                // An error takes the place of the preview. In Simple mode the error changes only
                // on Save, while Expression mode updates it on each keystroke.
                if (_error is not null)
                {
                    __builder3.OpenElement(169, "p");
                    __builder3.AddAttribute(170, "class", "app-error");
                    __builder3.AddAttribute(171, "role", "alert");
                    __builder3.AddContent(172, _error);
                    __builder3.CloseElement();
                }
                else if (_draft.Mode != ConditionMode.Always && Condition() is { Length: > 0 } condition)
                {
                    __builder3.OpenElement(173, "p");
                    __builder3.AddAttribute(174, "class", "app-message");
                    __builder3.OpenElement(175, "code");
                    __builder3.AddContent(176, condition);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                __builder3.OpenElement(177, "h3");
                __builder3.AddContent(178, L["Lists.Rule.Style"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(179, "\n            ");
                __builder3.OpenElement(180, "div");
                __builder3.AddAttribute(181, "class", "app-form-columns");
                __builder3.OpenElement(182, "div");
                __builder3.AddAttribute(183, "class", "app-field");
                __builder3.OpenElement(184, "label");
                __builder3.AddAttribute(185, "class", "app-label");
                __builder3.AddContent(186, L["Lists.Rule.TextColor"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(187, "\n                    ");
                __builder3.OpenComponent<EnumDropDown<ListRuleColor>>(188);
                __builder3.AddComponentParameter(189, "Value", TypeCheck(_draft.Text));
                __builder3.AddComponentParameter(190, "ValueChanged", EventCallback.Factory.Create<ListRuleColor>(this, CreateInferredEventCallback(this, __value => _draft.Text = __value, _draft.Text)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(191, "\n                ");
                __builder3.OpenElement(192, "div");
                __builder3.AddAttribute(193, "class", "app-field");
                __builder3.OpenElement(194, "label");
                __builder3.AddAttribute(195, "class", "app-label");
                __builder3.AddContent(196, L["Lists.Rule.Background"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(197, "\n                    ");
                __builder3.OpenComponent<EnumDropDown<ListRuleColor>>(198);
                __builder3.AddComponentParameter(199, "Value", TypeCheck(_draft.Background));
                __builder3.AddComponentParameter(200, "ValueChanged", EventCallback.Factory.Create<ListRuleColor>(this, CreateInferredEventCallback(this, __value => _draft.Background = __value, _draft.Background)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(201, "\n                ");
                __builder3.OpenElement(202, "div");
                __builder3.AddAttribute(203, "class", "app-field");
                __builder3.OpenComponent<SfCheckBox<bool>>(204);
                __builder3.AddComponentParameter(205, "Label", TypeCheck((string)L["Lists.Rule.Bold"]));
                __builder3.AddComponentParameter(206, "Checked", TypeCheck(_draft.Bold));
                __builder3.AddComponentParameter(207, "CheckedChanged", EventCallback.Factory.Create<bool>(this, CreateInferredEventCallback(this, __value => _draft.Bold = __value, _draft.Bold)));
                __builder3.AddComponentParameter(208, "ValueExpression", TypeCheck<Expression<Func<bool>>>(() => _draft.Bold));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(209, "\n                    ");
                __builder3.OpenComponent<SfCheckBox<bool>>(210);
                __builder3.AddComponentParameter(211, "Label", TypeCheck((string)L["Lists.Rule.Italic"]));
                __builder3.AddComponentParameter(212, "Checked", TypeCheck(_draft.Italic));
                __builder3.AddComponentParameter(213, "CheckedChanged", EventCallback.Factory.Create<bool>(this, CreateInferredEventCallback(this, __value => _draft.Italic = __value, _draft.Italic)));
                __builder3.AddComponentParameter(214, "ValueExpression", TypeCheck<Expression<Func<bool>>>(() => _draft.Italic));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
            // Badge, icon and format options appear only when a column is targeted, matching
            // StyleOf and Save, which drop them for whole-row rules.
            if (_draft.Target.Length > 0)
            {
                __builder3.OpenElement(215, "div");
                __builder3.AddAttribute(216, "class", "app-form-columns");
                __builder3.OpenElement(217, "div");
                __builder3.AddAttribute(218, "class", "app-field");
                __builder3.OpenComponent<SfCheckBox<bool>>(219);
                __builder3.AddComponentParameter(220, "Label", TypeCheck((string)L["Lists.Rule.Badge"]));
                __builder3.AddComponentParameter(221, "Checked", TypeCheck(_draft.AsBadge));
                __builder3.AddComponentParameter(222, "CheckedChanged", EventCallback.Factory.Create<bool>(this, CreateInferredEventCallback(this, __value => _draft.AsBadge = __value, _draft.AsBadge)));
                __builder3.AddComponentParameter(223, "ValueExpression", TypeCheck<Expression<Func<bool>>>(() => _draft.AsBadge));
                __builder3.CloseComponent();
                // The badge color picker shows only while the badge is on. The color stays in the
                // draft when the badge is off, but StyleOf then stores no badge.
                if (_draft.AsBadge)
                {
                        __builder3.OpenComponent<EnumDropDown<ListRuleColor>>(224);
                        __builder3.AddComponentParameter(225, "Value", TypeCheck(_draft.BadgeColor));
                        __builder3.AddComponentParameter(226, "ValueChanged", EventCallback.Factory.Create<ListRuleColor>(this, CreateInferredEventCallback(this, __value => _draft.BadgeColor = __value, _draft.BadgeColor)));
                        __builder3.CloseComponent();
                }
                __builder3.CloseElement();
                __builder3.AddMarkupContent(227, "\n                    ");
                __builder3.OpenElement(228, "div");
                __builder3.AddAttribute(229, "class", "app-field");
                __builder3.OpenElement(230, "label");
                __builder3.AddAttribute(231, "class", "app-label");
                __builder3.AddContent(232, L["Lists.Rule.Icon"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(233, "\n                        ");
                __builder3.OpenComponent<EnumDropDown<ListRuleIcon>>(234);
                __builder3.AddComponentParameter(235, "Value", TypeCheck(_draft.Icon));
                __builder3.AddComponentParameter(236, "ValueChanged", EventCallback.Factory.Create<ListRuleIcon>(this, CreateInferredEventCallback(this, __value => _draft.Icon = __value, _draft.Icon)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(237, "\n                    ");
                __builder3.OpenElement(238, "div");
                __builder3.AddAttribute(239, "class", "app-field");
                __builder3.OpenElement(240, "label");
                __builder3.AddAttribute(241, "class", "app-label");
                __builder3.AddContent(242, L["Lists.Rule.Format"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(243, "\n                        ");
                __builder3.OpenComponent<EnumDropDown<ListValueFormat>>(244);
                __builder3.AddComponentParameter(245, "Value", TypeCheck(_draft.Format));
                __builder3.AddComponentParameter(246, "ValueChanged", EventCallback.Factory.Create<ListValueFormat>(this, CreateInferredEventCallback(this, __value => _draft.Format = __value, _draft.Format)));
                __builder3.CloseComponent();
                // The Thumbnail format adds a max-length box limited to 1–500; Save stores this
                // value only for that format.
                if (_draft.Format == ListValueFormat.Thumbnail)
                {
                    __builder3.OpenComponent<SfNumericTextBox<int>>(247);
                    __builder3.AddComponentParameter(248, "Min", TypeCheck(1));
                    __builder3.AddComponentParameter(249, "Max", TypeCheck(500));
                    __builder3.AddComponentParameter(250, "Format", "n0");
                    __builder3.AddComponentParameter(251, "Value", TypeCheck(_draft.MaxLength));
                    __builder3.AddComponentParameter(252, "ValueChanged", EventCallback.Factory.Create<int>(this, CreateInferredEventCallback(this, __value => _draft.MaxLength = __value, _draft.MaxLength)));
                    __builder3.AddComponentParameter(253, "ValueExpression", TypeCheck<Expression<Func<int>>>(() => _draft.MaxLength));
                    __builder3.CloseComponent();
                }
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
                __builder3.OpenComponent<SfCheckBox<bool>>(254);
                __builder3.AddComponentParameter(255, "Label", TypeCheck((string)L["Lists.Rule.StopHint"]));
                __builder3.AddComponentParameter(256, "Checked", TypeCheck(_draft.Stop));
                __builder3.AddComponentParameter(257, "CheckedChanged", EventCallback.Factory.Create<bool>(this, CreateInferredEventCallback(this, __value => _draft.Stop = __value, _draft.Stop)));
                __builder3.AddComponentParameter(258, "ValueExpression", TypeCheck<Expression<Func<bool>>>(() => _draft.Stop));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(259, "\n            ");
                __builder3.OpenElement(260, "p");
                __builder3.AddContent(261, L["Lists.Rule.Preview"]);
                __builder3.AddMarkupContent(262, ":\n                ");
                __builder3.OpenElement(263, "span");
                // The preview uses the same StyleOf and Classes as the rule list, so it matches
                // what will be saved.
                __builder3.AddAttribute(264, "class", "app-rule-preview " + string.Join(' ', Classes(StyleOf(_draft))));
                // The icon marker shows only when an icon is chosen and a column is targeted, the
                // same condition under which StyleOf keeps the icon.
                if (_draft.Icon != ListRuleIcon.None && _draft.Target.Length > 0)
                {
                    __builder3.AddMarkupContent(265, "<span class=\"app-rule-icon\">★</span>");
                }
                __builder3.OpenElement(266, "span");
                // Badge class with a color suffix for non-default colors; for example, Gray gives
                // "app-badge app-badge-gray".
                __builder3.AddAttribute(267, "class", _draft.AsBadge && _draft.Target.Length > 0 ? ("app-badge" + (_draft.BadgeColor == ListRuleColor.Default ? "" : " app-badge-" + _draft.BadgeColor.ToString().ToLowerInvariant())) : "");
                __builder3.AddContent(268, L["Lists.Rule.Sample"]);
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }));
            __builder2.AddAttribute(269, "FooterTemplate", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<SfButton>(270);
                __builder3.AddComponentParameter(271, "CssClass", "e-primary");
                // Save validates and closes the dialog only on success.
                __builder3.AddComponentParameter(272, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                __builder3.AddAttribute(273, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(274, L["Common.Save"]);
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(275, "\n            ");
                __builder3.OpenComponent<SfButton>(276);
                // Cancel closes without touching Rules; the draft is discarded on the next Edit.
                __builder3.AddComponentParameter(277, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
                __builder3.AddAttribute(278, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(279, L["Common.Cancel"]);
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Mutable form state for the dialog. An empty Target means a whole-row rule. Defaults give a
    /// new rule: Simple mode, enabled, gray badge, max length 30, and Operator at Equal as the
    /// first enum member.
    /// </summary>
    sealed class Draft
    {
        /// <summary>
        /// Field path chosen in Simple mode; null until picked.
        /// </summary>
        public string? Field { get; set; }
        public SimpleOperator Operator { get; set; }
        /// <summary>
        /// Raw value text, parsed by Literal() according to the field type.
        /// </summary>
        public string? Value { get; set; }
        /// <summary>
        /// Free expression text. It also holds a loaded rule's stored condition.
        /// </summary>
        public string? Expression { get; set; }
        public ListRuleColor Text { get; set; }
        public ListRuleColor Background { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool AsBadge { get; set; }
        public ListRuleIcon Icon { get; set; }
        public ListValueFormat Format { get; set; }
        public bool Stop { get; set; }
        /// <summary>
        /// Carried from an existing rule through to the saved rule; null for new rules.
        /// </summary>
        public string? Key { get; set; }
        public string Target { get; set; } = "";
        public ConditionMode Mode { get; set; } = ConditionMode.Simple;
        public ListRuleColor BadgeColor { get; set; } = ListRuleColor.Gray;
        /// <summary>
        /// Used only with the Thumbnail format.
        /// </summary>
        public int MaxLength { get; set; } = 30;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Dropdown item. Its property names are referenced as strings in DropDownListFieldSettings.
    /// </summary>
    sealed record Option(string Value, string Text);

    /// <summary>
    /// How the dialog forms a condition: Always stores none, Simple composes it from field,
    /// operator and value, and Expression takes free text.
    /// </summary>
    public enum ConditionMode
    {
        Always,
        Simple,
        Expression,
    }

    /// <summary>
    /// Operators offered in Simple mode. The first six become symbol comparisons through Symbol,
    /// the next three are written as words, and the last four need no value.
    /// </summary>
    public enum SimpleOperator
    {
        Equal,
        NotEqual,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        Contains,
        NotContains,
        StartsWith,
        /// <summary>
        /// Empty and NotEmpty are written as the field followed by a word test. BeforeToday and
        /// AfterToday compare the field with dziś() using &lt; and &gt;.
        /// </summary>
        Empty,
        NotEmpty,
        BeforeToday,
        AfterToday,
    }
}
