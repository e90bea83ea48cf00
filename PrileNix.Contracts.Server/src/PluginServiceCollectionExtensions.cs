using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Events;
using PrileNix.Contracts.Security;

namespace PrileNix.Contracts.Server;

public static class PluginServiceCollectionExtensions
{
	/// <summary>Registers a plugin context: resolvable by DI, and recorded as a <see cref="PluginDbContextRegistration"/>.</summary>
	public static IServiceCollection AddPluginDbContext<TContext>(
		this IServiceCollection services
	)
		where TContext : PluginDbContext
	{
		// Scoped: it holds a connection and a transaction, which is request-shaped.
		services.AddScoped<TContext>();
		// Recorded separately so startup can list every plugin context without resolving one.
		services.AddSingleton(new PluginDbContextRegistration(typeof(TContext)));
		return services;
	}

	/// <summary>
	/// Scoped, like plugin contexts, so a handler can depend on them.
	/// </summary>
	public static IServiceCollection AddDomainEventHandler<TEvent, THandler>(
		this IServiceCollection services
	)
		where TEvent : IDomainEvent
		where THandler : class, IDomainEventHandler<TEvent> =>
		services.AddScoped<IDomainEventHandler<TEvent>, THandler>();

	/// <summary>
	/// Uses a separate interface from AddDomainEventHandler, so one handler type can be registered
	/// under either or both.
	/// </summary>
	public static IServiceCollection AddPostCommitEventHandler<TEvent, THandler>(
		this IServiceCollection services
	)
		where TEvent : IDomainEvent
		where THandler : class, IPostCommitEventHandler<TEvent> =>
		services.AddScoped<IPostCommitEventHandler<TEvent>, THandler>();

	/// <summary>Registers each given permission definition.</summary>
	public static IServiceCollection AddPermissions(
		this IServiceCollection services,
		params PermissionDefinition[] permissions
	)
	{
		// An empty list registers nothing.
		foreach (var permission in permissions)
		{
			// Each definition is added rather than replaced, so all stay resolvable together and
			// duplicates are kept.
			services.AddSingleton(permission);
		}
		return services;
	}
}
