// Stands in for SyncfusionLicenseProvider of Syncfusion.Licensing (paid, not served here). The plain
// WPF stand-ins of the Syncfusion controls need no key, so registering one accepts the call and
// records nothing. It is no licence check of Autobench (that stays SettingsJsonReader.IsSetUp).
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
