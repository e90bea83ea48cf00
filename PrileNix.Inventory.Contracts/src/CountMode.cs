namespace PrileNix.Inventory.Contracts;

/// <summary>Zachowanie komisji dla wiersza, ktorego produkt juz istnieje.</summary>
public enum CountMode
{
    /// <summary>Suma z aktualnym wierszem.</summary>
    Add,
    /// <summary>Nadpisanie wiersza.</summary>
    Set
}
