/*
 * Declares one part of the sealed `SalesPlugin` class implementing `IServerPlugin`, holding a
 * private constant that other parts of this partial class can read.
 */
using System.Security.Claims;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server;

public sealed partial class SalesPlugin : IServerPlugin
{
    /// <summary>
    /// As a `const`, 500 is copied into each use at compile time.
    /// </summary>
    private const int ListLimit = 500;
}
