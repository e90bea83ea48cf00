using Microsoft.AspNetCore.Identity;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Users;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Users;

/// <summary>
/// Brugerprofil, navn og telefonnummer med bekræftelse. Tilføjes eller ændres telefonnummeret af brugeren selv, gælder det først efter kode sendt til nummeret. Administratoren skriver nummeret med eller uden bekræftelse.
/// </summary>
public sealed class UserProfiles
{
    private readonly UserManager<AppUser> _users;
    private readonly TwoFactorService _twoFactor;

    public UserProfiles(UserManager<AppUser> users, TwoFactorService twoFactor)
    {
        _users = users;
        _twoFactor = twoFactor;
    }

    /// <summary>Navnene renses og skal være mellem 1 og 100 tegn.</summary>
    public static (string First, string Last) Names(string? firstName, string? lastName)
    {
        var first = UserNames.Clean(firstName);
        var last = UserNames.Clean(lastName);
        if (first is null || last is null)
        {
            throw new DomainException("user_name_missing");
        }
        if (first.Length > 100 || last.Length > 100)
        {
            throw new DomainException("user_name_too_long", 100);
        }
        return (first, last);
    }

    /// <summary>Tomt felt betyder intet nummer. Et ugyldigt nummer er en fejl.</summary>
    public static string? Number(string? phone) =>
        string.IsNullOrWhiteSpace(phone)
            ? null
            : PhoneNumbers.Mobile(phone) ?? throw new DomainException("user_phone_invalid");

    /// <summary>Om brugeren har 2FA via SMS slået til.</summary>
    public async Task<bool> SmsTwoFactorAsync(AppUser user)
    {
        // SMS two-factor needs both two-factor enabled and the SMS claim.
        if (!user.TwoFactorEnabled)
        {
            return false;
        }
        var claims = await _users.GetClaimsAsync(user);
        return claims.Any(c => c.Type == "tfc.2fa.sms");
    }

    /// <summary>
    /// Administratorens ændring af en brugers nummer. Svarer med true når nummeret i dette kald er blevet bekræftet.
    /// </summary>
    public async Task<bool> SetByAdministratorAsync(AppUser user, string? phone, bool confirmed)
    {
        // This method only changes the user object. The caller must save it.
        var number = Number(phone);
        if (number is null)
        {
            // Removal is blocked only when a number exists and SMS two-factor is on.
            if (user.PhoneNumber is not null && await SmsTwoFactorAsync(user))
            {
                throw new DomainException("user_phone_in_two_factor");
            }
            user.PhoneNumber = null;
            user.PhoneNumberConfirmed = false;
            user.PendingPhoneNumber = null;
            return false;
        }

        if (confirmed)
        {
            // This is true only when this call newly confirms the number: either a different
            // number, or the same one that was unconfirmed.
            var activates = number != user.PhoneNumber || !user.PhoneNumberConfirmed;
            user.PhoneNumber = number;
            user.PhoneNumberConfirmed = true;
            user.PendingPhoneNumber = null;
            return activates;
        }

        // Giving the current number just cancels any pending change and keeps its confirmation
        // state.
        if (number == user.PhoneNumber)
        {
            user.PendingPhoneNumber = null;
        }
        else if (user.PhoneNumberConfirmed)
        {
            // Et bekræftet nummer beholdes, til det nye er bekræftet.
            user.PendingPhoneNumber = number;
        }
        else
        {
            user.PhoneNumber = number;
            user.PendingPhoneNumber = null;
        }
        return false;
    }

    /// <summary>Brugerens egen ændring i Min profil. Det nye nummer gælder først, når koden er bekræftet.</summary>
    public async Task RequestOwnAsync(AppUser user, string? phone, CancellationToken cancellationToken)
    {
        // An empty field is an error here. The user's own number is removed through
        // RemoveOwnAsync.
        var number = Number(phone) ?? throw new DomainException("user_phone_invalid");
        if (number == user.PhoneNumber && user.PhoneNumberConfirmed)
        {
            user.PendingPhoneNumber = null;
            Ensure(await _users.UpdateAsync(user));
            return;
        }

        // The code is sent before the pending number is stored, so a failed send leaves the saved
        // user unchanged.
        await _twoFactor.SendPhoneConfirmationAsync(user, number, cancellationToken);
        user.PendingPhoneNumber = number;
        Ensure(await _users.UpdateAsync(user));
    }

    public async Task ConfirmOwnAsync(AppUser user, string? code)
    {
        // The pending number wins; otherwise an unconfirmed current number is the target. A
        // confirmed number with nothing pending is an error.
        var target = user.PendingPhoneNumber ?? (user.PhoneNumberConfirmed ? null : user.PhoneNumber)
            ?? throw new DomainException("user_phone_nothing_to_confirm");
        // Only ASCII digits are kept, so "123 456" becomes "123456". A code with no digits is
        // rejected without asking Identity.
        var digits = new string((code ?? "").Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0 || !(await _users.ChangePhoneNumberAsync(user, target, digits)).Succeeded)
        {
            throw new DomainException("two_factor_code_invalid");
        }
        user.PendingPhoneNumber = null;
        Ensure(await _users.UpdateAsync(user));
    }

    public async Task RemoveOwnAsync(AppUser user)
    {
        if (user.PhoneNumber is not null && await SmsTwoFactorAsync(user))
        {
            throw new DomainException("user_phone_in_two_factor");
        }
        user.PhoneNumber = null;
        user.PhoneNumberConfirmed = false;
        user.PendingPhoneNumber = null;
        Ensure(await _users.UpdateAsync(user));
    }

    private static void Ensure(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            throw new DomainException("user_save_failed", string.Join(" ", result.Errors.Select(e => e.Description)));
        }
    }
}
