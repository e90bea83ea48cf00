using System;
using System.Collections.Generic;

namespace PrileNix.Contracts.Api;

/// <summary>One entry of the permission catalog.</summary>
public sealed record PermissionInfo(string Name, string DisplayNameKey, string GroupKey);

/// <summary>A role with its permissions.</summary>
public sealed record RoleInfo(Guid Id, string Name, IReadOnlyList<string> Permissions);

/// <summary>Request that creates or updates a role.</summary>
public sealed record SaveRoleRequest(string Name, IReadOnlyList<string> Permissions);

/// <summary>Id of a newly created item.</summary>
public sealed record CreatedResponse(Guid Id);
