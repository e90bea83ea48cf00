namespace PrileNix.Contracts.Lists;

public enum RibbonPosition { Top, Bottom, Left, Right, Strip }

public enum ListPanelPosition { Top, Side, Hidden }

public enum ListRuleColor { Default, Gray, Blue, Green, Amber, Red, Cyan, Totals }

public enum ListRuleIcon { None, Check, Cross, Info, Clock, Flag, Triangle }

public enum ListExportFormat { Csv, Xlsx, Pdf }

public enum ListExportOrientation { Portrait, Landscape }

public enum ListAggregate { Count, Sum, Average, Min, Max }

public enum ListValueFormat { Default, Text, Date, DateTime, Time, Integer, Currency, SignedCurrency, Percent, Volume, Thumbnail }

public enum ListButtonStyle { IconAndLabel, Icon }

public enum ListLayoutSource { Factory, Company, Personal }

public enum ListGroupPeriod { Value, Month, Quarter, Year }

/// <summary>Enum is a record id (a Guid): the query builder parses its values as Guids and the export names it a chosen record.</summary>
public enum ListFieldType { Text, Number, Money, Boolean, Date, DateTime, Enum, Dictionary, ObjectKey }

public enum ListActionPlacement { Both, Inline, Menu }
