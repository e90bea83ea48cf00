using System;

namespace PrileNix.Domain;

/// <summary>
/// Brott mot en domänregel. Bär en översättningsnyckel + argument.
/// </summary>
public class DomainException(string code, params object[] args) : Exception(code)
{
    public string Code { get; } = code;
    public object[] Arguments { get; } = args;
}

/// <summary>
/// Arguments are the entity name, then its id, for the not_found translation.
/// </summary>
public sealed class NotFoundException(string entity, object id)
    : DomainException("not_found", entity, id);

public sealed class ForbiddenException() : DomainException("forbidden");
