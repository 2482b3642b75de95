// Stand-in for Syncfusion.Licensing (paid, not served), written from the program's one call:
// Program.Main passes the key it read from Ayarlar "SyncfusionKey" (or its placeholder) to
// RegisterLicense. This stand-in takes the string and checks nothing; it makes, stores and
// grants no key, and nothing in the stand-ins depends on it.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    /// Accepts the caller's licence string and does nothing with it.
    public static void RegisterLicense(string licenseKey)
    {
    }
}
