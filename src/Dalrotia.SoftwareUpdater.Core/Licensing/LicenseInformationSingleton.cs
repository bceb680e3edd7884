/*
 * Holds one process-wide licence status, reached through Instance. The instance lives in a static
 * field of a nested class, which the runtime initializes once and thread-safely.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public sealed class LicenseInformationSingleton
    {
        private LicenseInformationSingleton()
        {
        }

        public SwuLicenseStatus LicenseStatus { get; set; }

        public static LicenseInformationSingleton Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested
        {
            internal static readonly LicenseInformationSingleton instance = new LicenseInformationSingleton();
        }
    }
}
