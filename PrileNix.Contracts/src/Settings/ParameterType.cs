/*
 * Declares the seven parameter kinds, implicitly numbered zero through six in order.
 */
namespace PrileNix.Contracts.Settings;

public enum ParameterType { Text, Number, Boolean, Select, DateRange, Dictionary, Roles }
