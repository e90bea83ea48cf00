namespace PrileNix.Contracts.Lists;

public enum RibbonPosition { Top, Bottom, Left, Right, Strip }

public enum ListPanelPosition { Top, Side, Hidden }

public enum ListRuleColor
{
    Default, Gray, Blue, Green, Amber, Red, Cyan, Totals,
    Auto = Default, None = Default, Neutral = Default, Danger = Red
}

public enum ListRuleIcon { None, Check, Cross, Info, Clock, Flag, Triangle }

public enum ListExportFormat { Csv, Xlsx, Pdf }

public enum ListExportOrientation { Portrait, Landscape }

public enum ListAggregate { Count, Sum, Average, Min, Max }

public enum ListValueFormat
{
    Default, Text, Date, DateTime, Time, Integer, Currency, SignedCurrency, Percent, Volume, Truncate,
    Auto = Default, None = Default, Decimal1 = Currency, Decimal4 = Volume, Image = Truncate, Thumbnail = Truncate
}

public enum ListButtonStyle { IconAndLabel, Icon, Both = IconAndLabel, Outline = IconAndLabel }

public enum ListLayoutSource { Factory, Company, Personal }

public enum ListGroupPeriod { Value, Month, Quarter, Year, None = Value }

/// <summary>Enum is a record id (a Guid): the query builder parses its values as Guids and the export names it a chosen record.</summary>
public enum ListFieldType
{
    Text, Number, Money, Boolean, Date, DateTime, Enum, Dictionary, ObjectKey,
    Guid = Enum, String = Text, Numeric = Number, Decimal = Number, Bool = Boolean, Flag = Boolean, Moment = DateTime
}

public enum ListActionPlacement
{
    Both, ButtonOnly, MenuOnly,
    RowAndMenu = Both, ToolbarAndDropdown = Both,
    Button = ButtonOnly, Ribbon = ButtonOnly, Primary = ButtonOnly, Action = ButtonOnly, Edit = ButtonOnly,
    Row = ButtonOnly, Inline = ButtonOnly, RowOnly = ButtonOnly, RowHover = ButtonOnly, ListTools = ButtonOnly,
    Menu = MenuOnly, Context = MenuOnly, RowMenu = MenuOnly
}
