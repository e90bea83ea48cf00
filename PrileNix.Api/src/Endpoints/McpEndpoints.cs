using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Security;
using PrileNix.Contracts.Server;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// The assistant's endpoint, <c>/api/ai/mcp</c> (MCP over Streamable HTTP): it lists the plugins'
/// <see cref="AgentToolRegistration"/>s whose permission the caller holds and runs them. A personal
/// token (<see cref="PersonalTokenRules.AllowedPaths"/>) or a staff session signs the caller in.
/// </summary>
public static class McpEndpoints
{
    public static void AddMcpEndpoint(this IServiceCollection services) =>
        services.AddMcpServer()
            // Stateless: each request is served within its own HTTP request, so the tools see its
            // services, its user and its company.
            .WithHttpTransport(options => options.Stateless = true)
            .WithListToolsHandler(async (request, ct) => new ListToolsResult
            {
                Tools = [.. (await AllowedAsync(request.Services!, request.User)).Select(t => new Tool
                {
                    Name = t.Name, Description = t.Description, InputSchema = JsonSerializer.SerializeToElement(t.Schema, ApiJson.Options),
                })],
            })
            .WithCallToolHandler(async (request, ct) =>
            {
                var tool = (await AllowedAsync(request.Services!, request.User)).FirstOrDefault(t => t.Name == request.Params!.Name)
                    ?? throw new McpProtocolException($"Unknown tool: '{request.Params!.Name}'", McpErrorCode.InvalidParams);
                var arguments = JsonSerializer.SerializeToElement(request.Params.Arguments ?? new Dictionary<string, JsonElement>());
                try
                {
                    var result = await tool.Execute(new AgentToolContext(request.Services!, arguments, ct));
                    return new CallToolResult
                    {
                        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(new { data = result.Data, links = result.Links }, ApiJson.Options) }],
                    };
                }
                catch (AgentToolInputException e)
                {
                    return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = e.Message }] };
                }
            });

    /// <summary>Without the request's unit of work: the tools' services open their own, so what a
    /// tool writes is committed before its result goes out, and a tool can read it back.</summary>
    public static void MapMcpEndpoints(this IEndpointRouteBuilder api) =>
        api.MapMcp("/ai/mcp").RequireAuthorization().WithTags("AI").WithoutTransaction();

    /// <summary>The registered tools the user may run: those without a permission and those whose
    /// permission the user holds, checked as <see cref="EndpointExtensions.RequirePermission"/> does.</summary>
    private static async Task<List<AgentToolRegistration>> AllowedAsync(IServiceProvider services, ClaimsPrincipal? user)
    {
        var authorization = services.GetRequiredService<IAuthorizationService>();
        var allowed = new List<AgentToolRegistration>();
        foreach (var tool in services.GetServices<AgentToolRegistration>())
            if (tool.Permission is null || user is not null
                && (await authorization.AuthorizeAsync(user, PermissionPolicy.For(tool.Permission))).Succeeded)
                allowed.Add(tool);
        return allowed;
    }
}
