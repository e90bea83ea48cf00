/*
 * Enumerations for custom fields, form layout and field conditions, and the interface a form model
 * implements to carry custom-field values.
 */
namespace PrileNix.Contracts.Forms;

public enum CustomFieldType { Text, Number, Date, Checkbox, Tristate, Select, MultiSelect, Dictionary }

public enum FieldWidth { Medium, Grow }

public enum FormElementKind { Heading, Separator, Spacer, Notice }

public enum FormEditor { Text, Auto, TextArea, Number, Date, Checkbox, Tristate, Select, Checkboxes }

public enum FormViewSource { Factory, Application, Group, Own }

public enum PinnedPlacement { Before, Side }

public enum ConditionOperator { Equals, NotEquals, Empty, NotEmpty }

public enum SectionWidth { Full, Normal }

public enum SectionArrangement { Grid, Flow, TwoColumns }

public enum SectionTone { None, Neutral }

public enum FieldLabelPosition { Top, Side, Inside }

public enum LabelWidth { Medium }

/// <summary>A form model that carries custom-field values by key.</summary>
public interface IHasCustomFields
{
    /// <summary>
    /// Get-only, so callers change the dictionary's entries rather than replace it; every value is
    /// a string, numbers and dates included.
    /// </summary>
    Dictionary<string, string> CustomFields { get; }
}
