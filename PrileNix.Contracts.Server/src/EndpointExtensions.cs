using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Security;

namespace PrileNix.Contracts.Server;

/// <summary>Endpoint route-group conventions (authorization policies, transactions, validation).</summary>
public static class EndpointExtensions
{
    /// <summary>
    /// Requires the given permission for the endpoint.
    /// Layers with the group-level <c>RequireAuthorization()</c> — the user must be logged in, and must have this permission.
    /// </summary>
    public static TBuilder RequirePermission<TBuilder>(this TBuilder builder, string permission)
        where TBuilder : IEndpointConventionBuilder
        => builder.RequireAuthorization(PermissionPolicy.For(permission));

    /// <summary>
    /// Marks the endpoint so the database-transaction filter <b>skips</b> it.
    /// </summary>
    public static TBuilder WithoutTransaction<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(NoTransactionMetadata.Instance);

    /// <summary>
    /// Adds <see cref="ValidationFilter{TRequest}"/> to the endpoint.
    /// </summary>
    public static RouteHandlerBuilder WithValidation<TRequest>(this RouteHandlerBuilder builder)
        where TRequest : class
        => builder.AddEndpointFilter<ValidationFilter<TRequest>>();
}

/// <summary>
/// A marker metadata attached via <see cref="EndpointExtensions.WithoutTransaction{TBuilder}"/>, telling
/// the database-transaction filter to skip a request it would otherwise wrap.
/// </summary>
public sealed class NoTransactionMetadata
{
    /// <summary>
    /// Private, so Instance is the only object of this type, shared by every endpoint that skips
    /// the transaction.
    /// </summary>
    private NoTransactionMetadata() { }

    /// <summary>The single, shared marker instance.</summary>
    public static readonly NoTransactionMetadata Instance = new();
}

/// <summary>
/// Runs any registered <c>IValidator&lt;TRequest&gt;</c> (FluentValidation) against the endpoint's
/// first matching argument, short-circuiting with a 400 validation problem if it fails.
/// (A command or query with no validator is simply skipped.)
/// </summary>
public sealed class ValidationFilter<TRequest> : IEndpointFilter
    where TRequest : class
{
    /// <inheritdoc/>
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // OfType skips null arguments and also matches subclasses of TRequest. With no such
        // argument, or no validator, the request goes straight to next.
        var argument = context.Arguments.OfType<TRequest>().FirstOrDefault();
        // GetService rather than GetRequiredService, because a request type without a validator is
        // allowed.
        var validator = context.HttpContext.RequestServices.GetService<IValidator<TRequest>>();

        if (argument is not null && validator is not null)
        {
            // RequestAborted lets async rules stop once the client disconnects.
            var result = await validator.ValidateAsync(argument, context.HttpContext.RequestAborted);
            if (!result.IsValid)
            {
                // Resolved only when validation fails. GetRequiredService throws here if no
                // non-generic IStringLocalizer is registered.
                var localizer = context.HttpContext.RequestServices.GetRequiredService<IStringLocalizer>();

                // Errors are grouped by property name. The fixed code lets clients recognise a
                // validation failure without reading the localized title.
                return TypedResults.ValidationProblem(result.ToDictionary(),
                    title: localizer["Error.validation"],
                    extensions: new Dictionary<string, object?> { ["code"] = "validation" });
            }
        }

        return await next(context);
    }
}
