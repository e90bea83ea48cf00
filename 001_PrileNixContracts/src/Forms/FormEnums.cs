namespace PrileNix.Contracts.Forms;

public enum CustomFieldType
{
    Text, Number, Date, Boolean, Tristate, Select, MultiSelect, Dictionary,
    String = Text, Bool = Boolean, Checkbox = Boolean, Choice = Select, Picklist = Select
}

public enum FieldWidth { Medium, Grow }

public enum FormElementKind { Heading, Separator, Spacer, Notice }

public enum FormEditor
{
    Text, Auto, LongText, Number, Date, Checkbox, Tristate, Select, Checkboxes,
    TextArea = LongText, Flag = Checkbox, Boolean = Checkbox, Choice = Select
}

public enum FormViewSource { Factory, Application, Group, Own }

public enum PinnedPlacement { Above, Side, Before = Above, Right = Side }

public enum ConditionOperator { Equals, NotEquals, Empty, NotEmpty }

public enum SectionWidth { Full, Normal }

public enum SectionArrangement { Grid, Flow, TwoColumns, Stack = TwoColumns }

public enum SectionTone { None, Neutral, Normal = None }

public enum FieldLabelPosition { Top, Side, Inside, Start = Side }

public enum LabelWidth { Medium, Normal = Medium }

/// <summary>A form model that carries custom-field values by key.</summary>
public interface IHasCustomFields
{
    Dictionary<string, string> CustomFields { get; }
}
