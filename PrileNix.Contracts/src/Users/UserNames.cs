// •• Zasady wyświetlania, telefonu i czyszczenia danych użytkownika ••

using System.Linq;

namespace PrileNix.Contracts.Users;

// •• Jedno źródło zasad nazwy, telefonu i czyszczenia formularzy użytkownika ••

public static class UserNames
{
    // •• Długość trzyma równo formularz, API i bazę danych ••

    public const int MaxLength = 100;

    // •• Imię i nazwisko są nazwą, logowanie zostaje tylko zapasem ••

    public static string Display(string firstName, string lastName, string userName)
    {
        var name = ((firstName?.Trim() ?? "") + " " + (lastName?.Trim() ?? "")).Trim();
        // With neither name part present the login is shown, and a null login gives an empty
        // string.
        return name.Length > 0 ? name : userName ?? "";
    }

    // •• Obu nazwisk nie wymaga się, ale ich braki się pokazuje ••

    public static bool Missing(string firstName, string lastName)
    {
        return string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName);
    }

    // •• Cyfry zapisane u nas są zapisem E.164 z plusem z przodu ••

    public static string Phone(string digits)
    {
        return string.IsNullOrEmpty(digits) ? "" : "+" + digits;
    }

    // •• Każdy dostaje jedną postać cyfrową, żeby dało się znaleźć i połączyć ••

    public static string Digits(string phone)
    {
        var digits = new string((phone ?? "").Where(char.IsAsciiDigit).ToArray());

        // A 00 international prefix is dropped, so "0048600100200" gives the same digits as "+48
        // 600 100 200".
        if (digits.StartsWith("00", StringComparison.Ordinal))
        {
            digits = digits.Substring(2);
        }

        // Nine digits get 48 prepended, so "600100200" becomes "48600100200"; other lengths stay
        // as they are.
        return digits.Length == 9 ? "48" + digits : digits;
    }

    // •• Puste pole zapisuje się jako brak, żeby zeszło z tabeli ••

    public static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
