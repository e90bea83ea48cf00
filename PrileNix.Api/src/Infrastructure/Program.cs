/*
 * Turns exceptions that escape API requests into problem-details responses, and blocks endpoints
 * of disabled plugins. ApiExceptionHandler picks a status and a machine-readable "code" for each
 * exception type. It takes the title from localized "Error.{code}" resources, logs the outcome,
 * and passes the body to the registered problem-details writer. PluginEnabledFilter checks plugin
 * availability on each request and returns a 404 problem carrying the same "code" extension.
 */
using FluentValidation;
using Microsoft.AspNetCore.Diagnostics;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Api.Infrastructure;

public sealed class ApiExceptionHandler(
    Microsoft.AspNetCore.Http.IProblemDetailsService problemDetails,
    Microsoft.Extensions.Localization.IStringLocalizer localizer,
    Microsoft.Extensions.Logging.ILogger<ApiExceptionHandler> logger) : IExceptionHandler
{
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        // Arms are tried in order. Localize accepts the NotFound and Forbidden exceptions as
        // DomainException, so those two arms must stay above the general DomainException arm.
        // DbUpdateConcurrencyException likewise precedes the DbUpdateException arm. A PostgreSQL
        // inner error is mapped by its SqlState to "duplicate" or "constraint_violation" (both
        // 409). Any other state, and any unlisted exception, becomes a 500 "unexpected".
        var problem = exception switch
        {
            PrileNix.Domain.NotFoundException ex => Problem(StatusCodes.Status404NotFound, ex.Code, Localize(ex)),
            PrileNix.Domain.ForbiddenException ex => Problem(StatusCodes.Status403Forbidden, ex.Code, Localize(ex)),
            PrileNix.Domain.DomainException ex => Problem(StatusCodes.Status422UnprocessableEntity, ex.Code, Localize(ex)),
            ValidationException ex => ValidationProblem(ex),
            Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException => Problem(StatusCodes.Status409Conflict, "concurrency_conflict"),
            Microsoft.EntityFrameworkCore.DbUpdateException { InnerException: Npgsql.PostgresException pg } => pg.SqlState switch
            {
                "23505" => Problem(StatusCodes.Status409Conflict, "duplicate"),
                "23514" or "23503" => Problem(StatusCodes.Status409Conflict, "constraint_violation"),
                _ => Problem(StatusCodes.Status500InternalServerError, "unexpected")
            },
            Microsoft.AspNetCore.Http.BadHttpRequestException => Problem(StatusCodes.Status400BadRequest, "bad_request"),
            OperationCanceledException when httpContext.RequestAborted.IsCancellationRequested => null,
            _ => Problem(StatusCodes.Status500InternalServerError, "unexpected")
        };

        // A cancellation caused by the client aborting yields null: the exception counts as
        // handled and nothing is written. Other OperationCanceledExceptions fall through to 500.
        if (problem is null) return true;

        // Only 5xx outcomes log the exception itself. Rejections log the code that Problem or
        // ValidationProblem stored in Extensions.
        if (problem.Status >= 500) logger.LogError(exception, "Unhandled exception for {Method} {Path}", httpContext.Request.Method, httpContext.Request.Path);
        else logger.LogInformation("Request {Method} {Path} rejected: {Code} ({Message})", httpContext.Request.Method, httpContext.Request.Path, problem.Extensions["code"], exception.Message);

        // Every builder used above sets Status.
        httpContext.Response.StatusCode = problem.Status!.Value;
        // When no problem-details writer accepts the context, false is returned and the exception
        // passes on to the next handler.
        return await problemDetails.TryWriteAsync(new Microsoft.AspNetCore.Http.ProblemDetailsContext
        {
            HttpContext = httpContext,
            ProblemDetails = problem
        });
    }

    /// <summary>
    /// Formats "Error.{Code}" with the exception's arguments, each rewritten first. Decimals become
    /// current-culture text with at most four decimals and no trailing zeros (12.50m → "12.5",
    /// 1.234567m → "1.2346"). Enums become the localized "Enum.{TypeName}.{Value}" text. Anything
    /// else passes through unchanged.
    /// </summary>
    private string Localize(PrileNix.Domain.DomainException exception) =>
        (string)localizer["Error." + exception.Code, exception.Arguments.Select(a => a is decimal d
            ? (object)d.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
            : a is System.Enum e ? localizer["Enum." + e.GetType().Name + "." + e].Value
            : a).ToArray()];

    /// <summary>
    /// Without a message, the title is the localized "Error.{code}" text.
    /// </summary>
    private Microsoft.AspNetCore.Mvc.ProblemDetails Problem(int status, string code, string? message = null) => new()
    {
        Status = status,
        Title = message ?? (string)localizer["Error." + code],
        Extensions = { ["code"] = code }
    };

    /// <summary>
    /// Groups FluentValidation failures by property name, e.g. two failures on "Name" become
    /// {"Name": [first message, second message]}.
    /// </summary>
    private Microsoft.AspNetCore.Mvc.ProblemDetails ValidationProblem(ValidationException exception) => new Microsoft.AspNetCore.Http.HttpValidationProblemDetails(
            exception.Errors.GroupBy(e => e.PropertyName).ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray()))
    {
        Status = StatusCodes.Status400BadRequest,
        Title = (string)localizer["Error.validation"],
        Extensions = { ["code"] = "validation" }
    };
}

public sealed class PluginEnabledFilter(string pluginId) : Microsoft.AspNetCore.Http.IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(
        Microsoft.AspNetCore.Http.EndpointFilterInvocationContext context,
        Microsoft.AspNetCore.Http.EndpointFilterDelegate next)
    {
        var services = context.HttpContext.RequestServices;
        // PluginAvailability is resolved from the request's services on every call, so enablement
        // is checked per request, not when the filter is built.
        if (services.GetRequiredService<PluginAvailability>().IsEnabled(pluginId))
            return await next(context);

        return Microsoft.AspNetCore.Http.Results.Problem(
            statusCode: StatusCodes.Status404NotFound,
            title: (string)services.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer>()["Error.plugin_disabled"],
            extensions: new Dictionary<string, object?> { ["code"] = "plugin_disabled" });
    }
}
