namespace PrileNix.Contracts.Settings;

public enum ParameterType
{
    Text, Number, Boolean, Choice, Period, Dictionary, Roles,
    Integer = Number, Bool = Boolean, Toggle = Boolean, Switch = Boolean,
    Select = Choice, Enum = Choice, List = Choice, DateRange = Period
}
