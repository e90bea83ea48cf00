namespace PrileNix.Inventory.Contracts;

/// <summary>Status zarezerwowanej ilosci.</summary>
public enum ReservationStatus
{
    /// <summary>Ilosc jest chroniona dla dokumentu i domyslnie nie wraca do sprzedazy.</summary>
    Active,

    /// <summary>Rezerwacja zostala skonsumowana przez wydanie.</summary>
    Fulfilled,

    /// <summary>Rezerwacja zostala zwolniona i ilosc wraca do sprzedazy.</summary>
    Released,

    /// <summary>Rezerwacja ma ustawiony limit czasu i zostala zwolniona przez worker.</summary>
    Expired
}
