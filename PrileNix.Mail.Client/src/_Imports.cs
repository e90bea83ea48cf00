/*
 * Empty class in the client namespace; Execute does nothing.
 */
namespace PrileNix.Mail.Client;

public class _Imports
{
    protected void Execute()
    {
    }
}
