using Microsoft.AspNetCore.Authorization;

namespace PrileNix.Client.Services;

/// <summary>The named client policies that are not a "Permission:" policy.</summary>
public static class Policies
{
    /// <summary>The installation operator's pages: met while the operator session is signed in.</summary>
    public const string OperatorOnly = "OperatorOnly";
}

/// <summary>The operator signs in through OperatorClient, not as a company user.</summary>
public sealed class OperatorSignedInRequirement : IAuthorizationRequirement;

public sealed class OperatorSignedInHandler(OperatorClient operators) : AuthorizationHandler<OperatorSignedInRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, OperatorSignedInRequirement requirement)
    {
        if (operators.SignedIn)
            context.Succeed(requirement);
        return Task.CompletedTask;
    }
}
