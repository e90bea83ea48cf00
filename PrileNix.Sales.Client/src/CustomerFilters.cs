using PrileNix.Contracts.Lists;

namespace PrileNix.Sales.Client;

/// <summary>Equality filters for the Sales screens.</summary>
public static class CustomerFilters
{
    /// <summary>The same screen narrowed to one customer's documents through the stored column.
    /// An existing filter on that path with the same value is kept as it is.</summary>
    public static ListFilter? Of(Guid customerId, ListFilter? current = null, string path = "CustomerId")
        => current?.Path == path && current.Value == customerId.ToString()
            ? current
            : new ListFilter { Path = path, Operator = "equal", Value = customerId.ToString() };
}
