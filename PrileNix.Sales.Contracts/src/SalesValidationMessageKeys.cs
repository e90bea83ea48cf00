/*
 * Constant message keys for the sales validators; as const strings they are compiled into each
 * calling assembly, so a changed value needs those rebuilt.
 */
namespace PrileNix.Sales.Contracts;

/// <summary>The shared validation resource keys the sales validators use.</summary>
public static class SalesValidationMessageKeys
{
    public const string Required = "Validation.Required";
    public const string MaxLength = "Validation.MaxLength";
    public const string Range = "Validation.Range";
    public const string Positive = "Validation.Positive";
    public const string NotNegative = "Validation.NotNegative";
    public const string AtLeastOneLine = "Validation.AtLeastOneLine";
}
