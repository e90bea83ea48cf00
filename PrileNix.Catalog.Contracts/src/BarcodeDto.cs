namespace PrileNix.Catalog.Contracts;

/// <summary>Jeden kód produktu: hodnota, typ čárového kódu a kolik kusů produktu obsahuje.</summary>
public sealed record BarcodeDto(string Code, BarcodeKind Kind, decimal Quantity = 1m);
