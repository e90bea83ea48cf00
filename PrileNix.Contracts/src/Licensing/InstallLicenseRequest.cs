/*
 * Request body that carries the license content to install as one string.
 */
using System.ComponentModel.DataAnnotations;

namespace PrileNix.Contracts.Licensing;

public sealed record InstallLicenseRequest(string Content);
