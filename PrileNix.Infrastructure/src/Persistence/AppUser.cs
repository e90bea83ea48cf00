using Microsoft.AspNetCore.Identity;
using PrileNix.Contracts.Users;

namespace PrileNix.Infrastructure.Persistence;

public sealed class AppUser : IdentityUser<Guid>
{
    /// <summary>
    /// Both names are optional; DisplayName also receives UserName to fall back on.
    /// </summary>
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PendingPhoneNumber { get; set; }

    /// <summary>What the UI shows for this user; see <see cref="UserNames.Display(string?, string?, string?)"/>.</summary>
    public string DisplayName => UserNames.Display(FirstName, LastName, UserName);
}
