/*
 * Reads installed applications from three uninstall registry locations and drivers from the device
 * class keys, turning each into a Product. Some applications are then enriched from
 * product-specific readers. The usual path is GetInstalledApplications, then ApplyScanResults,
 * then Store. ApplyScanResults matches each product to the patch engine's results by display name,
 * marks what is outdated and builds the LastScanInfo summary. Store publishes the list and the
 * summary to the process-wide StorageV1ProductCollector under scanIsRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Inspector.Collectors;
using Dalrotia.SoftwareUpdater.Inspector.Collectors.Patcher;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;
using Microsoft.Win32;
using NLog;

namespace Dalrotia.SoftwareUpdater.Inspector
{
    /// <summary>
    /// The scanner: the installed applications as the registry's uninstall entries show them and
    /// their state from the patch engine. scanIsRunning is held while a scan stores its products,
    /// so readers that lock it never see a half-written list.
    /// </summary>
    public class Inspector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The uninstall keys the patch engine reads too: machine-wide (64-bit, then 32-bit
        /// programs) and the current user's.
        /// </summary>
        private static readonly (RegistryKey Root, string Path, string Architecture)[] UninstallKeys =
        {
            (Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", "x64"),
            (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "x86"),
            (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", "x64")
        };

        /// <summary>
        /// Only Store locks this object here. It is public so that code reading Collector can take
        /// the same lock.
        /// </summary>
        public readonly object scanIsRunning = new object();

        /// <summary>
        /// Every Inspector returns the same singleton, so all instances share one stored scan.
        /// </summary>
        public IProductCollector Collector => StorageV1ProductCollector.Instance;

        /// <summary>
        /// The uninstall entry a product was read from (its Guid is the entry's key name), or null.
        /// </summary>
        public RegistryKey OpenUninstallEntry(Product product)
        {
            // The keys are tried in UninstallKeys order, so when a key name exists in several
            // places, the 64-bit machine entry wins. The caller owns the returned key and must
            // dispose it.
            foreach (var (root, path, _) in UninstallKeys)
            {
                var key = root.OpenSubKey(path + @"\" + product.Guid);
                if (key != null)
                {
                    return key;
                }
            }

            return null;
        }

        /// <summary>
        /// Every entry with a display name that is neither a system component nor an update of
        /// another entry; the first entry of a key name wins.
        /// </summary>
        public List<Product> GetInstalledApplications()
        {
            // Registry key names are case-insensitive, so the dictionary is too. An entry that
            // appears again under a later location, for example WOW6432Node, is skipped by the
            // ContainsKey test.
            var products = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
            foreach (var (root, path, architecture) in UninstallKeys)
            {
                using (var uninstall = root.OpenSubKey(path))
                {
                    // A missing uninstall key gives null, and the loop then runs over an empty
                    // array.
                    foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var key = uninstall.OpenSubKey(name))
                        {
                            // A subkey that vanishes between enumeration and opening gives a null
                            // key and a null display name, so it is skipped before any other value
                            // is read.
                            var displayName = key?.GetValue("DisplayName") as string;
                            // SystemComponent only counts as a REG_DWORD with the value 1. A
                            // string "1" does not match the int? test.
                            if (string.IsNullOrWhiteSpace(displayName) || key.GetValue("SystemComponent") as int? == 1
                                || key.GetValue("ParentKeyName") != null || products.ContainsKey(name))
                            {
                                continue;
                            }

                            var icon = Helper.ExtractFullPath(key.GetValue("DisplayIcon") as string);
                            // NameAndArchitecture joins the display name with the location's
                            // label, so an entry "Foo" under WOW6432Node becomes "Foo (x86)".
                            // Current-user entries are always labelled x64, and only they set
                            // UserInstallation.
                            var product = new Product
                            {
                                UniqueId = name,
                                Guid = name,
                                ProgramName = displayName,
                                DisplayName = displayName,
                                DisplayVersion = key.GetValue("DisplayVersion") as string ?? string.Empty,
                                Version = key.GetValue("DisplayVersion") as string ?? string.Empty,
                                Publisher = key.GetValue("Publisher") as string,
                                InstallLocation = key.GetValue("InstallLocation") as string,
                                InstallPath = key.GetValue("InstallLocation") as string,
                                DisplayIcon = icon,
                                ProductIcon = icon,
                                ProductDefaultUrl = key.GetValue("URLUpdateInfo") as string ?? key.GetValue("URLInfoAbout") as string,
                                NameAndArchitecture = $"{displayName} ({architecture})",
                                UserInstallation = root == Registry.CurrentUser
                            };
                            // Runs before the product is stored, so non-empty strings from the
                            // product's own files replace the registry values set above.
                            AddProductDetails(product, key.GetValue("UninstallString") as string);
                            products.Add(name, product);
                        }
                    }
                }
            }

            // The order of the returned list is not defined by Dictionary.
            return products.Values.ToList();
        }

        /// <summary>
        /// The installed drivers where Windows keeps them: the instance keys (NNNN) of each device
        /// class under HKLM\SYSTEM\CurrentControlSet\Control\Class, with their description,
        /// version, provider and class.
        /// </summary>
        public List<Product> GetInstalledDrivers()
        {
            var drivers = new List<Product>();
            using (var classes = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class"))
            {
                foreach (var classGuid in classes?.GetSubKeyNames() ?? new string[0])
                {
                    using (var driverClass = classes.OpenSubKey(classGuid))
                    {
                        // Keeps only four-digit instance keys such as "0000" or "0012", which
                        // skips sibling keys of other names under a class.
                        foreach (var instance in driverClass?.GetSubKeyNames().Where(n => Regex.IsMatch(n, @"^\d{4}$")) ?? new string[0])
                        {
                            using (var key = driverClass.OpenSubKey(instance))
                            {
                                var description = key?.GetValue("DriverDesc") as string;
                                // A driver without a description is not listed. There is no
                                // duplicate check, so every instance with a description becomes a
                                // product.
                                if (string.IsNullOrWhiteSpace(description))
                                {
                                    continue;
                                }

                                // The id joins the class key name and the instance, for example
                                // "{class}_0003". DriverClass is read from the class key, not from
                                // the instance, and NameAndArchitecture carries no architecture
                                // suffix.
                                drivers.Add(new Product
                                {
                                    UniqueId = classGuid + "_" + instance,
                                    Guid = classGuid + "_" + instance,
                                    ProgramName = description,
                                    DisplayName = description,
                                    DisplayVersion = key.GetValue("DriverVersion") as string ?? string.Empty,
                                    Version = key.GetValue("DriverVersion") as string ?? string.Empty,
                                    Publisher = key.GetValue("ProviderName") as string,
                                    DriverClass = driverClass.GetValue("Class") as string,
                                    NameAndArchitecture = description
                                });
                            }
                        }
                    }
                }
            }

            return drivers;
        }

        /// <summary>
        /// The products Core knows better than their uninstall entry: their details come from the
        /// product's own files.
        /// </summary>
        private static void AddProductDetails(Product product, string uninstallString)
        {
            // DisplayName cannot be empty here because GetInstalledApplications filters those out.
            // Lowercasing makes the checks below case-insensitive, and the first branch that
            // matches is the only one run.
            var name = product.DisplayName.ToLowerInvariant();
            try
            {
                Product details = null;
                // The first two branches pass the product itself and leave details null. The copy
                // loop below therefore copies nothing for them.
                if (name.Contains("cdburnerxp") && !string.IsNullOrEmpty(product.InstallLocation)) new CdBurnerXp(product);
                else if (name.StartsWith("microsoft office")) new Office(product);
                else if (name.Contains("activeperl") && !string.IsNullOrEmpty(product.DisplayIcon)) details = new ActiveStatePerl(product.DisplayIcon);
                else if (name.Contains("kindle")) details = new AmazonKindle();
                else if (name.Contains("core ftp")) details = new CoreFtp(uninstallString);
                else if (name.Contains("emule")) details = new EMule();
                else if (name.Contains("openoffice")) details = new OpenOffice(product.InstallLocation);

                // Only what the product's files told is taken over.
                foreach (var property in typeof(Product).GetProperties().Where(p => p.PropertyType == typeof(string) && details != null))
                {
                    // Only string properties that are non-empty in details overwrite the product.
                    // Null or empty values keep the registry data, and properties of other types
                    // are never copied.
                    if (!string.IsNullOrEmpty(property.GetValue(details) as string))
                    {
                        property.SetValue(product, property.GetValue(details));
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from any reader is logged, and the product keeps its registry
                // values.
                Logger.Error(e, "Details of {0}", product.DisplayName);
            }
        }

        /// <summary>
        /// Marks each product the engine manages with its missing patches: outdated when one is
        /// missing, its most severe severity (1 Critical .. 4 Low) and the highest version needed.
        /// Products whose catalog identifier (vendor-family-version-product) is on the blacklist
        /// are left unmanaged. Returns the scan's summary.
        /// </summary>
        public LastScanInfo ApplyScanResults(List<Product> products, ScanResults scan, IMetadata metadata)
        {
            // Null ProductResults behaves like an empty array: every product is skipped and counts
            // as unsupported.
            var results = scan.ProductResults ?? new ProductScanResult[0];
            // One metadata query covers all distinct result ids.
            var identifiers = metadata.GetProductIndentifier(results.Select(r => r.Id.ToString()).Distinct().ToArray());
            // The set holds the ProductId of each blacklisted identifier, and a result is left out
            // when its Id text equals one of them.
            var blacklisted = new HashSet<string>((identifiers.ProductIdentifierlist?.Identifierdetails ?? new List<Patch.Entities.Models.Metadata.IdentifierDetails>())
                .Where(i => Blacklist.blacklist.ContainsKey($"{i.VendorId}-{i.FamilyId}-{i.VersionId}-{i.ProductId}")).Select(i => i.ProductId));
            var serializer = new JavaScriptSerializer();
            var managed = 0;
            foreach (var product in products)
            {
                // The first result whose InstanceName equals the display name, ignoring case, is
                // used. Two products with the same name both get that same result.
                var result = results.FirstOrDefault(r => string.Equals(r.InstanceName, product.DisplayName, StringComparison.OrdinalIgnoreCase));
                if (result == null || blacklisted.Contains(result.Id.ToString()))
                {
                    continue;
                }

                managed++;
                var missing = result.MissingPatches ?? new MissingPatch[0];
                product.ProductIdDalrotia = result.Id.ToString();
                product.ShavlikInformationJsonSerialized = serializer.Serialize(result);
                product.IsOutDated = missing.Length > 0;
                product.Group = product.IsOutDated ? ProductsGroup.NeedUpgrade : ProductsGroup.None;
                // 1 is the most severe value, so the minimum of the positive severities is taken.
                // For example, {3, 0, 1} gives 1, and no missing patches or only zeros give 0.
                product.MaxSeverity = missing.Select(p => p.Severity).Where(s => s > 0).DefaultIfEmpty(0).Min();
                product.NewVersion = missing.Select(p => p.PatchDetectionTestResults?.PatchFileVersionNeeded).Where(v => v != null)
                    .OrderByDescending(v => new Version(v.Major, v.Minor, v.Build, v.Revision)).FirstOrDefault()?.ToUiFormattedString();
                // Without a needed version, the latest version is the installed one.
                product.LatestProductVersion = product.NewVersion ?? product.DisplayVersion;
            }

            // Counts IsOutDated across the whole list, not only the managed products set above.
            // For example, 120 installed, 80 managed and 5 outdated give 40 unsupported and 75 up
            // to date.
            var outdated = products.Count(p => p.IsOutDated);
            return new LastScanInfo
            {
                LastScanTime = DateTime.UtcNow,
                CountOfInstalledApplications = products.Count,
                CountOfManagedProducts = managed,
                CountOfUnsupportedProducts = products.Count - managed,
                CountOfOutdatedProducts = outdated,
                CountOfUptodateProducts = managed - outdated
            };
        }

        /// <summary>
        /// Stores a finished scan under the scan lock.
        /// </summary>
        public void Store(List<Product> products, LastScanInfo scanInfo)
        {
            // Holding the lock lets a reader that locks scanIsRunning see the products and the
            // summary of the same scan together.
            lock (scanIsRunning)
            {
                // The list is kept by reference, so the caller must not change it after storing.
                StorageV1ProductCollector.Instance.Store(products, scanInfo);
            }
        }
    }
}
