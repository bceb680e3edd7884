using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Dalrotia.SoftwareUpdater.CommunicationManager.BackendCommunication;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Manager;
using Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Microsoft.Win32;
using Xunit;

namespace Dalrotia.SoftwareUpdater.CommunicationManager.Tests
{
    /// <summary>Files are served from a temporary folder by file:// URLs; formats: stubs/ST.Engines.Metadata/MetadataExporter.cs, ManifestManager.cs.</summary>
    public class BackendDataManagerTests : IDisposable
    {
        /// <summary>
        /// The shared metadata manager for this licence is disposed in the finally block of the
        /// fill test.
        /// </summary>
        private const string Licence = "test-licence", Patch = "6f1c7a52-0000-4000-8000-000000000011";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "comm-tests-" + Guid.NewGuid());
        private readonly List<string> created = new List<string>();

        public BackendDataManagerTests()
        {
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(ProductInfo.ShavlikFolderPath);
            // A licence status set earlier is kept; a free one is set only when none exists.
            LicenseInformationSingleton.Instance.LicenseStatus = LicenseInformationSingleton.Instance.LicenseStatus ?? new SwuLicenseStatus("swu");
        }

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so tracked paths that a test never
            // wrote are harmless.
            created.ForEach(File.Delete);
            Directory.Delete(dir, true);
        }

        private void Create(string path, byte[] data)
        {
            created.Add(path);
            File.WriteAllBytes(path, data);
        }

        private static string Hash(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

        [Fact]
        public void UpdateConfigurationSyncsChangedComponentsFromTheManifest()
        {
            byte[] cl5Old = Encoding.UTF8.GetBytes("cl5 v1"), cl5New = Encoding.UTF8.GetBytes("cl5 v2"), sevenZip = Encoding.UTF8.GetBytes("7z v2");
            // Only missing dependencies are created, as empty files, and tracked, so real ones on
            // the machine stay untouched.
            foreach (var dependency in BusinessLayerFactory.IvantiDependenciesPaths.Where(p => !File.Exists(p)))
            {
                Create(dependency, new byte[0]);
            }
            Create(ProductInfo.ShavlikManifestcl5Path, cl5Old);
            File.WriteAllBytes(Path.Combine(dir, "7z.dll"), sevenZip);
            // The delta applied to "cl5 v1" must yield "cl5 v2"; the assertion below checks this.
            File.WriteAllText(Path.Combine(dir, "cl5-1-2.delta"), "copy 0 4\ndata " + Convert.ToBase64String(Encoding.UTF8.GetBytes("v2")));
            var manifest = Path.Combine(dir, "partner.manifest.xml");
            // 7z.dll has only a full download. cl5.exe has a direct uri the test never creates, so
            // its new bytes can only come from the delta keyed on the old hash.
            File.WriteAllText(manifest, $"<manifest><component id='SEVENZIP' name='7z.dll' sha256='{Hash(sevenZip)}' uri='{new Uri(Path.Combine(dir, "7z.dll"))}'/>" +
                                        $"<component id='CL5' name='cl5.exe' sha256='{Hash(cl5New)}' uri='file:///none/cl5.exe'><delta fromSha256='{Hash(cl5Old)}' uri='{new Uri(Path.Combine(dir, "cl5-1-2.delta"))}'/></component></manifest>");
            created.Add(ProductInfo.ShavlikManifestPath);

            Assert.True(new BackendDataManager(new Uri(manifest).ToString()).UpdateConfiguration(true));
            Assert.Equal(sevenZip, File.ReadAllBytes(ProductInfo.ShavlikManifest7zPath));
            Assert.Equal(cl5New, File.ReadAllBytes(ProductInfo.ShavlikManifestcl5Path));
            // The delta is used and then removed, not left in the product folder.
            Assert.False(File.Exists(Path.Combine(ProductInfo.ShavlikFolderPath, "cl5-1-2.delta")));

            // Not enforced: the first sync of a new day runs, and one at the day's limit is skipped.
            ProductSettings.Instance.SaveIvantiPingsPerDay(0);
            ProductSettings.Instance.SaveIvantiToday("01.01.2000");
            File.Delete(ProductInfo.ShavlikManifest7zPath);
            // A date in the past counts as a new day, so the sync runs even with the ping count at
            // 0.
            Assert.True(new BackendDataManager(new Uri(manifest).ToString()).UpdateConfiguration(false));
            Assert.Equal(sevenZip, File.ReadAllBytes(ProductInfo.ShavlikManifest7zPath));
            ProductSettings.Instance.SaveIvantiPingsPerDay(2);
            // The date is written in the same invariant dd.MM.yyyy form as "01.01.2000", so it
            // matches today with the limit of 2 already reached.
            ProductSettings.Instance.SaveIvantiToday(DateTime.Today.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture));
            File.Delete(ProductInfo.ShavlikManifest7zPath);
            Assert.True(new BackendDataManager(new Uri(manifest).ToString()).UpdateConfiguration(false));
            // The skipped sync leaves the deleted file absent.
            Assert.False(File.Exists(ProductInfo.ShavlikManifest7zPath));
        }

        [Fact]
        public void FillInstallInfoTakesTheMissingPatchsDownload()
        {
            var xml = "<catalog version='2.0.1' built='2024-05-01'><products><vendor id='1' name='Acme'><family id='2' name='Acme Tool'><version id='3' name='1.x'>" +
                      "<product id='4' name='Acme Tool 1' searchCriteria='Acme Comm'/></version></family></vendor></products>" +
                      $"<patches><patch uid='{Patch}' product='4' name='Acme Tool 1.2' kb='Q12' severity='1' fixedVersion='1.2' released='2024-01-01'>" +
                      "<download lang='1033' file='acme-1.2.exe' url='file:///srv/acme-1.2.exe' size='10' method='1' sha256='00'/></patch></patches></catalog>";
            var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CommTest" + Guid.NewGuid();
            try
            {
                created.Add(ProductInfo.ShavlikCatalogPath);
                // The catalog is deleted first, because ZipFile.Open in Create mode throws when
                // the file already exists.
                File.Delete(ProductInfo.ShavlikCatalogPath);
                using (var zip = ZipFile.Open(ProductInfo.ShavlikCatalogPath, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("catalog.xml").Open()))
                {
                    writer.Write(xml);
                }
                using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    key.SetValue("DisplayName", "Acme Comm Tool");
                    key.SetValue("DisplayVersion", "1.0");
                }
                var assessment = new IvantiAssessment(Licence, ProductInfo.ShavlikCatalogPath, null, false, null);
                // The assessment scans all severities and matches the uninstall entry "Acme Comm
                // Tool" to the catalog product whose searchCriteria is 'Acme Comm'.
                var scan = assessment.StartScan(new[] { SeverityLevelEnum.All }, new[] { SeverityLevelEnum.All }).ProductResults.Single(p => p.InstanceName == "Acme Comm Tool");
                var product = new Product { UniqueId = "acme", DisplayName = "Acme Comm Tool", ShavlikInformationJsonSerialized = new JavaScriptSerializer().Serialize(scan) };

                new BackendDataManager().FillInstallInfo(product);

                var info = product.InstallInfos.Single();
                // Each field comes from the download element: file as InstallParameter, lang, url,
                // and size 10 as a long, plus the patch's severity 1.
                Assert.Equal(("acme", Patch, "acme-1.2.exe", "1033", "file:///srv/acme-1.2.exe", 10L, 1), (info.UniqueId, info.PackageId, info.InstallParameter, info.Language, info.Url, info.DownloadSize, info.Severity));

                // A batch fill (it asks the factory's assessment for the download method) skips a product that has no scan results and fills the others.
                typeof(BusinessLayerFactory).GetField("ivantiAssessment", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, assessment);
                var batched = new Product { UniqueId = "acme", ShavlikInformationJsonSerialized = product.ShavlikInformationJsonSerialized };
                // The product "none" has no serialized scan information and must be skipped, while
                // the batch still fills the other product.
                new BackendDataManager().FillInstallInfoAll(new List<Product> { new Product { UniqueId = "none" }, batched });
                Assert.Equal(Patch, batched.InstallInfos.Single().PackageId);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
                MetaDataManager.GetSharedInstance(Licence).Dispose();
            }
        }
    }
}
