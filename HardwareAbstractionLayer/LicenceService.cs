// Stands in for the maker's licence service, which validates Autobench licence keys. That service
// is not part of this project, so this stand-in refuses every key.
namespace CalsaLin
{
    internal static class LicenceService
    {
        /// <summary>
        /// Whether the key licenses Autobench on the machine: never, here.
        /// </summary>
        internal static bool ValidateKey(string key, string machineName) => false;
    }
}
