namespace PrileNix.Contracts.Server;

/// <summary>The signed-in user of the current request; all null outside a request.</summary>
public interface ICurrentUser
{
	Guid? UserId { get; }
	string? UserName { get; }
	/// <summary>The name to show; falls back to <see cref="UserName"/>.</summary>
	string? DisplayName { get; }
}
