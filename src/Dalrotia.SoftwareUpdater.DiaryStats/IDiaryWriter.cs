/*
 * Declares the calls that record scan and update outcomes in the diary. Product entries take a
 * name, version strings and a NameAndArchitecture label, and the implementation decides how each
 * entry is stored.
 */
namespace Dalrotia.SoftwareUpdater.DiaryStats
{
    /// <summary>
    /// The diary entries a job or the page adds.
    /// </summary>
    public interface IDiaryWriter
    {
        void AddAllUptodateEntry();
        void AddProductModifyTriggeredEntry(string productName, string productVersion, string nameAndArchitecture);
        /// <summary>
        /// Versions come current first and then new. AddProductUpdatedEntry instead takes the
        /// current version before the old one.
        /// </summary>
        void AddProductOutdatedEntry(string productName, string currentProductVersion, string newProductVersion, string nameAndArchitecture);
        void AddDriverOutdatedEntry(string driverName, string currentDriverVersion, string newDriverVersion, string nameAndArchitecture);
        void AddProductRepairTriggeredEntry(string productName, string productVersion, string nameAndArchitecture);
        void AddProductsOutdatedCount(string numberOfOutdatedProducts, int count);
        void AddDriversOutdatedCount(string numberOfOutdatedDrivers, int count);
        void AddProductUninstalledEntry(string productName, string productVersion, string nameAndArchitecture);
        void AddProductUninstallTriggeredEntry(string productName, string productVersion, string nameAndArchitecture);
        void AddProductUpdatedEntry(string productName, string currentProductVersion, string oldProductVersion, string nameAndArchitecture);
        /// <summary>
        /// Takes only an id and a done flag, while the other driver entries take names and
        /// versions.
        /// </summary>
        void AddDriverUpdatedEntry(string id, bool done);
    }
}
