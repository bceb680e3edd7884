/*
 * Exercises the patch engine's assessment, metadata, packaging and manifest classes against a
 * small XML catalog zipped to the catalog path from ProductInfo. The constructor writes one
 * product with an SP1 level, one bulletin and three patches. These are a severity-1 fix at 1.2, a
 * 1.0 fix that an installed 1.0.0 already meets, and a severity-4 fix at 1.3. Every download's
 * sha256 is the hash of the Installer bytes. Each test also gets a fresh temp directory, and
 * Dispose disposes the shared metadata manager for the licence code before it deletes the catalog
 * and that directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Manager;
using Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Microsoft.Win32;
using Xunit;

namespace Dalrotia.SoftwareUpdater.Patch.BusinessLayer.Tests
{
    /// <summary>Each test writes a small catalog (format: stubs/ST.Engines.Metadata/MetadataExporter.cs) to ProductInfo.ShavlikCatalogPath.</summary>
    public class PatchEngineTests : IDisposable
    {
        private const string Licence = "test-licence";
        /// <summary>
        /// The three uids differ only in their last digit, and tests look patches up by these
        /// strings.
        /// </summary>
        private const string Missing = "6f1c7a52-0000-4000-8000-000000000001", Installed = "6f1c7a52-0000-4000-8000-000000000002", Low = "6f1c7a52-0000-4000-8000-000000000003";
        /// <summary>
        /// The catalog hashes and the file written in the download test both come from these bytes,
        /// so the signature check holds until the file changes.
        /// </summary>
        private static readonly byte[] Installer = Encoding.UTF8.GetBytes("acme patch");
        private readonly string dir = Path.Combine(Path.GetTempPath(), "patch-tests-" + Guid.NewGuid());

        public PatchEngineTests()
        {
            Directory.CreateDirectory(dir);
            // ZipArchiveMode.Create opens the file as a new file, so the folder must exist and the
            // catalog must be absent; Dispose deletes it for the next test.
            Directory.CreateDirectory(Path.GetDirectoryName(ProductInfo.ShavlikCatalogPath));
            // Builds one patch element in which fixedVersion also sets the name, KB, download file
            // and URL, so 1.2 gives kb Q1.2 and a file name ending in 1.2.exe.
            string Patch(string uid, string fixedVersion, int severity) =>
                $"<patch uid='{uid}' product='4' name='Acme Tool {fixedVersion}' kb='Q{fixedVersion}' type='1' severity='{severity}' fixedVersion='{fixedVersion}' released='2024-01-01'>" +
                $"<download lang='1033' file='acme-{fixedVersion}.exe' url='file:///srv/acme-{fixedVersion}.exe' size='10' method='2' sha256='{Hash(Installer)}'/></patch>";
            var xml = "<catalog version='2.0.1' built='2024-05-01'><products><vendor id='1' name='Acme'><family id='2' name='Acme Tool'><version id='3' name='1.x'>" +
                      "<product id='4' name='Acme Tool 1' searchCriteria='Acme Tool'><levels><level spId='{5d6e0b4e-1111-4000-8000-000000000000}' name='SP1' ordinal='1' createdOn='2020-01-02'/></levels></product>" +
                      $"</version></family></vendor></products><bulletins><bulletin id='ACME-24-01' title='Acme fix' summary='' posted='2024-01-01'><patch uid='{Missing}'/></bulletin></bulletins>" +
                      $"<patches>{Patch(Missing, "1.2", 1)}{Patch(Installed, "1.0", 1)}{Patch(Low, "1.3", 4)}</patches></catalog>";
            // The catalog is a zip with a single catalog.xml entry; disposing the writer and then
            // the archive flushes it before any test reads it.
            using (var zip = ZipFile.Open(ProductInfo.ShavlikCatalogPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("catalog.xml").Open()))
            {
                writer.Write(xml);
            }
        }

        public void Dispose()
        {
            // Releases the shared metadata manager obtained for this licence code before the
            // catalog it read is deleted.
            MetaDataManager.GetSharedInstance(Licence).Dispose();
            File.Delete(ProductInfo.ShavlikCatalogPath);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Uppercase hex without dashes, the form written into the catalog's and the manifest's
        /// sha256 attributes.
        /// </summary>
        private static string Hash(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

        [Fact]
        public void ScanReportsTheInstalledProductsMissingPatch()
        {
            // A GUID suffix keeps the key unique, and the finally block removes it even when an
            // assertion fails.
            var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PatchEngineTest" + Guid.NewGuid();
            try
            {
                // Writing under LocalMachine requires the test process to have write rights to
                // that hive.
                using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    key.SetValue("DisplayName", "Acme Tool 1 (x64)");
                    key.SetValue("DisplayVersion", "1.0.0");
                }

                var assessment = new IvantiAssessment(Licence, ProductInfo.ShavlikCatalogPath, null, false, null);
                // Only the 1.2 fix is expected as missing: version 1.0.0 already meets the 1.0
                // fix, and the severity-4 fix at 1.3 is not reported with these severity
                // arguments.
                var result = assessment.StartScan(new[] { SeverityLevelEnum.Critical }, new[] { SeverityLevelEnum.All });

                Assert.Null(result.Error);
                var product = Assert.Single(result.ProductResults, p => p.InstanceName == "Acme Tool 1 (x64)");
                var patch = Assert.Single(product.MissingPatches);
                // Region 1033 comes from the download's lang attribute, and the needed version is
                // the patch's fixedVersion.
                Assert.Equal((Guid.Parse(Missing), 1033, 1, "1.2"), (patch.PatchId, patch.Region, patch.Severity, patch.PatchDetectionTestResults.PatchFileVersionNeeded.ToUiFormattedString()));
                // The download method is the method attribute of that download element.
                Assert.Equal(2, assessment.GetDownloadMethod(patch.PatchId));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }
        }

        [Fact]
        public void CatalogReleaseAndPatchDetailsReadBack()
        {
            var metadata = new IvantiMetadata(Licence, ProductInfo.ShavlikCatalogPath);
            var release = metadata.GetCatalogReleaseDetails();
            // The catalog version is read from the root element's version attribute.
            Assert.Equal(("2.0.1", ""), (release.CatalogVersion, release.Error));

            var patch = metadata.GetPatchDetails(Missing).PatchDetails;
            Assert.Equal(("Acme Tool 1.2", "Q1.2", "acme-1.2.exe"), (patch.Name, patch.KBNumber, patch.LanguageDownloads.Single().ShavlikFilename));
            // With DateTime.MinValue as the starting date, every bulletin and patch counts as
            // changed, which gives one bulletin and three patches here.
            var products = metadata.ReadMetadata(true, true, true, DateTime.MinValue);
            Assert.Equal((1, 3), (products.ChangedBulletinDetails.Length, products.ChangedPatchesDetails.Length));
            // The level's createdOn text 2020-01-02 is read back as that date.
            Assert.Equal(new DateTime(2020, 1, 2), products.ChangedProducts.Single().ServicepackLevels.Single().CreatedDate);
        }

        [Fact]
        public void DownloadInformationAndFileCheckOfAMissingPatch()
        {
            var packaging = new IvantiPackaging(ProductInfo.ShavlikCatalogPath);
            var info = packaging.GetDownloadInformation(Missing, 0).DownloadInformation;
            // Uri, size and file name all come from the 1.2 patch's download element.
            Assert.Equal(("file:///srv/acme-1.2.exe", 10L, "acme-1.2.exe"), (info.VendorUri, info.FileSize, info.LanguageShavlikFilename));

            var file = Path.Combine(dir, info.LanguageShavlikFilename);
            // The exact Installer bytes give the file the catalog's SHA-256, so the check passes;
            // one appended character changes the hash and it fails.
            File.WriteAllBytes(file, Installer);
            Assert.True(packaging.IsPatchSignatureValid(Missing, 1033, file, new StringBuilder()).IsSignatureValid);
            File.AppendAllText(file, "!");
            Assert.False(packaging.IsPatchSignatureValid(Missing, 1033, file, new StringBuilder()).IsSignatureValid);
        }

        [Fact]
        public void ChangedManifestComponentGetsDeltaOrFullSync()
        {
            // The old data is 10 bytes and the new data 11, which matches the manifest's size of
            // 11.
            byte[] oldData = Encoding.UTF8.GetBytes("catalog v1"), newData = Encoding.UTF8.GetBytes("catalog v2!");
            var manifest = Path.Combine(dir, "dalrotia.manifest.xml");
            File.WriteAllText(manifest, $"<manifest><component id='WINDOWSPATCHDATA' name='WindowsPatchData.zip' sha256='{Hash(newData)}' size='11' uri='file:///srv/WindowsPatchData.zip'>" +
                                        $"<delta fromSha256='{Hash(oldData)}' uri='file:///srv/wpd-1-2.delta' size='20'/></component></manifest>");
            // The delta copies the first nine bytes of the old file, catalog v, then appends the
            // base64 data 2!, which rebuilds newData exactly.
            File.WriteAllText(Path.Combine(dir, "wpd-1-2.delta"), "copy 0 9\ndata " + Convert.ToBase64String(Encoding.UTF8.GetBytes("2!")));
            var local = Path.Combine(dir, "WindowsPatchData.zip");
            // The local file holds the old data, whose hash equals the delta's fromSha256, so the
            // sync info offers that delta.
            File.WriteAllBytes(local, oldData);
            var handler = new IvantiManifest(manifest, dir);

            var info = handler.GetComponentSyncInfo("WINDOWSPATCHDATA", local).LocalFileInfo;
            Assert.False(info.IsLocalFileInSync);
            Assert.Equal("file:///srv/wpd-1-2.delta", info.VersionDifferencesDownloadInfo.Single().Uri);
            // The synchronized result is written beside the local file with a -tmp suffix, and its
            // signature then matches the manifest.
            Assert.Null(handler.SynchronizeComponent("WINDOWSPATCHDATA", local).Error);
            Assert.Equal(newData, File.ReadAllBytes(local + "-tmp"));
            Assert.True(handler.CheckComponentSignature("WINDOWSPATCHDATA", local + "-tmp").Component.Status);

            // Content that matches neither hash gets no delta offered.
            File.WriteAllText(local, "unknown");
            Assert.Empty(handler.GetComponentSyncInfo("WINDOWSPATCHDATA", local).LocalFileInfo.VersionDifferencesDownloadInfo);
            // A null component id is reported through Error rather than thrown.
            Assert.NotNull(handler.GetComponentSyncInfo(null, local).Error);
        }

        [Fact]
        public void EmptyLicenceCodeIsRefused()
        {
            Assert.Throws<ArgumentNullException>(() => BusinessLayerFactory.GetAssessment(null, false, null));
            // GetMetadata given only a catalog path reports a non-empty Error from the release
            // details instead of throwing.
            Assert.NotEmpty(BusinessLayerFactory.GetMetadata(ProductInfo.ShavlikCatalogPath).GetCatalogReleaseDetails().Error);
        }
    }
}
