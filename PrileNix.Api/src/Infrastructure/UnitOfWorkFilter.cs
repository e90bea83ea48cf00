using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;

namespace PrileNix.Api.Infrastructure;

/// <summary>
/// Фильтр конечной точки минимального API: изменяющий запрос выполняется
/// в единице работы запроса.
/// </summary>
public sealed class UnitOfWorkFilter : IEndpointFilter
{
    /// <summary>
    /// Every method other than GET and HEAD, OPTIONS included, runs in a unit of work unless the
    /// endpoint opts out.
    /// </summary>
    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext.Request;
        // чтение (GET/HEAD) и конечные точки с NoTransactionMetadata — без единицы работы
        if (HttpMethods.IsGet(http.Method)
            || HttpMethods.IsHead(http.Method)
            || context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<NoTransactionMetadata>() is not null)
            return await next(context);
        // Throws when no IUnitOfWork is registered.
        var unitOfWork = context.HttpContext.RequestServices.GetRequiredService<IUnitOfWork>();
        // RequestAborted is passed so the unit of work sees client disconnects.
        return await unitOfWork.ExecuteAsync<object?>(
            async _ => await next(context),
            context.HttpContext.RequestAborted);
    }
}
