// Stand-in for Syncfusion.Blazor (the Syncfusion.Licensing call the client start makes): the stand-in has
// no licence, so registering a key does nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string? licenseKey)
    {
    }
}
