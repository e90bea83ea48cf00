using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

// The filters a screen adds to its own list. `And` joins more than one into a single filter.
public static class ListFilters
{
    public static ListFilter Equal(string path, string value) => new() { Path = path, Operator = "equal", Value = value };

    public static ListFilter? And(params ListFilter[] filters)
    {
        // Null entries are dropped, so an absent optional filter such as OfCustomer(null) falls
        // away. No filters gives null, and a single filter is returned unwrapped.
        var kept = filters.OfType<ListFilter>().ToList();
        return kept.Count switch { 0 => null, 1 => kept[0], _ => new ListFilter { Logic = "and", Children = kept } };
    }

    // A filter on the customer, or none when no customer is given.
    public static ListFilter? OfCustomer(Guid? customerId, string path = "CustomerId")
        => customerId is { } id ? Equal(path, id.ToString()) : null;
}
