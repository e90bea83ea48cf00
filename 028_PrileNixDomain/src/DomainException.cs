using System;

namespace PrileNix.Domain;

/// <summary>
/// Brott mot en domänregel. Bär en översättningsnyckel + argument.
/// </summary>
public class DomainException : Exception
{
    public string Code { get; }
    public object[] Arguments { get; }
}

/// <summary>
/// Arguments are the entity name, then its id, for the not_found translation.
/// </summary>
public sealed class NotFoundException(string entity, object id)
    : DomainException("not_found", entity, id);

public sealed class ForbiddenException() : DomainException("forbidden");
