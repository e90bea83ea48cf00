using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

public static class NotificationServiceCollectionExtensions
{
	/// <summary>Registers a notification template with its `titleKey` and named text parameters.</summary>
	public static IServiceCollection AddNotificationTemplate(
		this IServiceCollection services,
		string key,
		string titleKey,
		params string[] parameters
	) => services.AddSingleton(new NotificationTemplateRegistration(key, titleKey, parameters));

	/// <summary>
	/// Registers a report's file source. The <see cref="INotificationFileSource"/> is registered
	/// scoped because it queries the database per run.
	/// </summary>
	public static IServiceCollection AddNotificationFileSource<TSource>(
		this IServiceCollection services,
		string key
	)
		where TSource : class, INotificationFileSource
	{
		// The concrete type is registered so it can be resolved from the type recorded below; the
		// registration itself holds only the key and the type.
		services.AddScoped<TSource>();
		// Each call adds another singleton, so registering the same key twice leaves two entries.
		return services.AddSingleton(new NotificationFileSourceRegistration(key, typeof(TSource)));
	}

	/// <summary>Registers a delivery channel implementation.</summary>
	public static IServiceCollection AddNotificationChannel<TChannel>(
		this IServiceCollection services
	)
		where TChannel : class, INotificationChannel =>
		services.AddScoped<INotificationChannel, TChannel>();
}
