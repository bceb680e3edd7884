// Stand-in for the patch SDK's catalog reader (ST.Engines.Metadata), which can't be had: a small working
// replacement over a plain catalog format of its own. This comment documents the format and rules of the
// whole SDK stand-in (ST.Engines.Metadata, ST.Engines.Interop.Patch, ST.Deployment.Packaging).
//
// CATALOG FILE (ProductInfo.ShavlikCatalogPath, WindowsPatchData.zip): a zip archive whose first entry is
// the catalog XML; a file that does not begin with "PK" is read as the XML itself. The file is read into
// memory at once and closed: it is never kept open or locked. Dates: yyyy-MM-dd or yyyy/M/d. Attributes
// marked ? may be left out (default in brackets).
//   <catalog version="2.0.1" built="2024-05-01">
//     <products>                                                       (the shape of Core's ShavlikProductData)
//       <vendor id="1" name="Acme">                                     ids of vendor/family/version/product: uint
//         <family id="2" name="Acme Tool">
//           <version id="3" name="1.x">
//             <product id="4" name="Acme Tool 1" searchCriteria?="Acme Tool" [name] categoryId?="1" [0]
//                      createdOn?="2020-01-02" updatedOn?="2024-01-01" [createdOn] lifecycleUrl?="http://...">
//               <architectures><architecture>x64</architecture></architectures>
//               <levels><level spId="{guid}" name="SP1" ordinal="1" createdOn? updatedOn? endOfLife?/></levels>
//     </products>
//     <bulletins>
//       <bulletin id="ACME-24-01" title="" summary="" page?="http://..." posted="2024-01-01" revised?="2024-01-02">
//         <patch uid="{guid}"/>                                         the patches the bulletin covers
//     </bulletins>
//     <patches>
//       <patch uid="{guid}" product="4" name="Acme Tool 1.2" kb="QACME12" type?="1" [Security] severity?="1" [0]
//              fixedVersion="1.2" released="2024-01-01" updated?="2024-02-01" [released] downloadable? deployable?
//              [true] signed? uninstallable? [false] comment?="">
//         <cve>CVE-2024-0001</cve>  <replacement uid="{guid}"/>          (patches that replace this one)
//         <download lang="1033" file="acme-1.2.exe" url="file:///srv/acme-1.2.exe" size="1234" method?="1" sha256="hex"/>
//     </patches>
//   </catalog>
// Patch types (PatchType): Security 1, NonSecurityHotfix 2, LocalPatch 3. Severities: None 0, Critical 1,
// Important 2, Moderate 3, Low 4. "Changed since" a date: products by updatedOn, bulletins by revised
// (else posted), patches by updated; a record counts when that date is on or after the date asked.
//
// SCAN (ST.Engines.Interop.Patch.PatchScanner): the installed products are the DisplayName, DisplayVersion
// and (optional, DWORD) Language values of the subkeys of HKLM\Software\Microsoft\Windows\CurrentVersion\
// Uninstall and of HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall, and the DriverDesc and
// DriverVersion of the installed drivers' keys HKLM\SYSTEM\CurrentControlSet\Control\Class\{class}\NNNN. An entry is a
// catalog product when its DisplayName starts with the product's searchCriteria (case-insensitive). It misses
// each of the product's patches whose fixedVersion is above DisplayVersion (its first run of digits and dots)
// and whose type and severity pass the scan's filters; the patch's language is the download matching the
// entry's Language, else its first download.
//
// PACKAGING (ST.Deployment.Packaging.DeploymentPackager): the download information of a patch and language
// is its <download> for that language; a downloaded file is valid when its SHA-256 equals the download's
// sha256. Build writes a zip holding package.xml (machine, patches, install options) and each patch's
// installer, taken from the source folder (Build's third argument, else the staging folder) where present.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Xml.Linq;

namespace ST.Engines.Metadata
{
    /// <summary>Reads the catalog file; every Find* throws MetadataException for an id the catalog does not hold.</summary>
    public sealed class MetadataExporter : IDisposable
    {
        private Catalog catalog;

        public static MetadataExporter Create(System.Diagnostics.SourceLevels traceLevel, string traceFilePath, string catalogPath, SecureString licensingPassword)
        {
            // The stand-in checks no vendor key: any non-empty licence code is taken.
            if (licensingPassword == null || licensingPassword.Length == 0)
            {
                throw new MetadataException("No licensing password given.");
            }

            return new MetadataExporter { catalog = Catalog.Load(catalogPath) };
        }

        private Catalog Data => catalog ?? throw new ObjectDisposedException(nameof(MetadataExporter));

        public CatalogReleaseDetail FindCatalogReleaseDetail() => new CatalogReleaseDetail { CatalogVersion = Data.Version, DateTimeBuilt = Data.Built };

        public PatchDetail93 FindPatchDetail(Guid patchUid) => Catalog.Find(Data.Patches, patchUid, "Patch");

        public BulletinDetail FindBulletinDetail(string bulletinId) => Catalog.Find(Data.Bulletins, bulletinId ?? "", "Bulletin");

        public ProductDetail FindProductDetail(uint productId) => Catalog.Find(Data.Products, productId, "Product");

        public VersionDetail FindVersionDetail(uint versionId) => Catalog.Find(Data.Versions, versionId, "Version");

        public FamilyDetail FindFamilyDetail(uint familyId) => Catalog.Find(Data.Families, familyId, "Family");

        public VendorDetail FindVendorDetail(uint vendorId) => Catalog.Find(Data.Vendors, vendorId, "Vendor");

        public IEnumerable<uint> FindProductIdsChangedSince(DateTime since) => Data.Products.Where(p => p.Value.UpdatedDate >= since).Select(p => p.Key).ToList();

        public IEnumerable<Guid> FindPatchesChangedSince(DateTime since) => Data.Patches.Values.Where(p => p.DateUpdated >= since).Select(p => p.Uid).ToList();

        public IEnumerable<string> FindBulletinsChangedSince(DateTime since) => Data.Bulletins.Values.Where(b => (b.DateRevised ?? b.DatePosted) >= since).Select(b => b.Id).ToList();

        public void Dispose()
        {
            catalog = null;
        }
    }

    /// <summary>The catalog file read into memory (format at the top of this file); shared with the scanner and packager.</summary>
    internal sealed class Catalog
    {
        internal Version Version;
        internal DateTime Built;
        internal readonly Dictionary<uint, VendorDetail> Vendors = new Dictionary<uint, VendorDetail>();
        internal readonly Dictionary<uint, FamilyDetail> Families = new Dictionary<uint, FamilyDetail>();
        internal readonly Dictionary<uint, VersionDetail> Versions = new Dictionary<uint, VersionDetail>();
        internal readonly Dictionary<uint, ProductDetail> Products = new Dictionary<uint, ProductDetail>();
        internal readonly Dictionary<string, BulletinDetail> Bulletins = new Dictionary<string, BulletinDetail>();
        internal readonly Dictionary<Guid, PatchDetail93> Patches = new Dictionary<Guid, PatchDetail93>();

        internal static T Find<TK, T>(Dictionary<TK, T> items, TK id, string kind) =>
            items.TryGetValue(id, out var item) ? item : throw new MetadataException($"{kind} {id} is not in the catalog.");

        private static DateTime? Date(XElement e, string name) =>
            e.Attribute(name) == null ? (DateTime?)null : DateTime.Parse((string)e.Attribute(name), CultureInfo.InvariantCulture);

        private static Uri Url(XElement e, string name) => e.Attribute(name) == null ? null : new Uri((string)e.Attribute(name));

        /// <summary>A version with all four parts ("7" is 7.0.0.0), so that 1.2 and 1.2.0 compare equal.</summary>
        internal static Version FullVersion(string text)
        {
            var v = Version.Parse(text.Contains(".") ? text : text + ".0");
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        private static uint Id(XElement e) => (uint)e.Attribute("id");

        /// <summary>Reads the whole file at once, so the file is closed again before parsing; any fault is a MetadataException.</summary>
        internal static Catalog Load(string path)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                XElement root;
                using (var stream = new MemoryStream(bytes))
                {
                    if (bytes.Length > 1 && bytes[0] == 'P' && bytes[1] == 'K')
                    {
                        using (var zip = new ZipArchive(stream))
                        using (var entry = zip.Entries[0].Open())
                        {
                            root = XDocument.Load(entry).Root;
                        }
                    }
                    else
                    {
                        root = XDocument.Load(stream).Root;
                    }
                }

                var c = new Catalog { Version = Version.Parse((string)root.Attribute("version")), Built = Date(root, "built") ?? DateTime.MinValue };
                foreach (var e in root.Elements("products").Descendants())
                {
                    switch (e.Name.LocalName)
                    {
                        case "vendor": c.Vendors[Id(e)] = new VendorDetail(); break;
                        case "family": c.Families[Id(e)] = new FamilyDetail { ParentId = Id(e.Parent) }; break;
                        case "version": c.Versions[Id(e)] = new VersionDetail { ParentId = Id(e.Parent) }; break;
                        case "product":
                            var created = Date(e, "createdOn") ?? DateTime.MinValue;
                            c.Products[Id(e)] = new ProductDetail
                            {
                                ProductName = (string)e.Attribute("name"),
                                ProductId = Id(e),
                                ParentId = Id(e.Parent),
                                CreatedDate = created,
                                UpdatedDate = Date(e, "updatedOn") ?? created,
                                LifecycleUrl = Url(e, "lifecycleUrl"),
                                SearchCriteria = (string)e.Attribute("searchCriteria") ?? (string)e.Attribute("name"),
                                CategoryId = (int?)e.Attribute("categoryId") ?? 0,
                                Architectures = e.Elements("architectures").Elements("architecture").Select(a => a.Value).ToList(),
                                ServicePackLevels = e.Elements("levels").Elements("level").Select(l => new ServicePackLevel
                                {
                                    ServicePackName = (string)l.Attribute("name"),
                                    ServicePackUid = (Guid)l.Attribute("spId"),
                                    ServicePackOrdinal = (int)l.Attribute("ordinal"),
                                    CreatedDate = Date(l, "createdOn"),
                                    UpdatedDate = Date(l, "updatedOn"),
                                    EndOfLifeDate = Date(l, "endOfLife")
                                }).ToList()
                            };
                            break;
                    }
                }

                foreach (var b in root.Elements("bulletins").Elements("bulletin"))
                {
                    c.Bulletins[(string)b.Attribute("id")] = new BulletinDetail
                    {
                        Id = (string)b.Attribute("id"),
                        Title = (string)b.Attribute("title"),
                        Summary = (string)b.Attribute("summary"),
                        BulletinPage = Url(b, "page"),
                        DatePosted = Date(b, "posted") ?? DateTime.MinValue,
                        DateRevised = Date(b, "revised"),
                        Patches = b.Elements("patch").Select(p => (Guid)p.Attribute("uid")).ToList()
                    };
                }

                foreach (var p in root.Elements("patches").Elements("patch"))
                {
                    var released = Date(p, "released") ?? DateTime.MinValue;
                    c.Patches[(Guid)p.Attribute("uid")] = new PatchDetail93
                    {
                        Uid = (Guid)p.Attribute("uid"),
                        ProductId = (uint)p.Attribute("product"),
                        Name = (string)p.Attribute("name"),
                        KBNumber = (string)p.Attribute("kb"),
                        PatchType = (int?)p.Attribute("type") ?? PatchType.Security,
                        Severity = (int?)p.Attribute("severity") ?? 0,
                        FixedVersion = FullVersion((string)p.Attribute("fixedVersion")),
                        DateReleased = released,
                        DateUpdated = Date(p, "updated") ?? released,
                        IsDownloadable = (bool?)p.Attribute("downloadable") ?? true,
                        IsDeployable = (bool?)p.Attribute("deployable") ?? true,
                        IsSignedByVendor = (bool?)p.Attribute("signed") ?? false,
                        Uninstallable = (bool?)p.Attribute("uninstallable") ?? false,
                        InformationalComment = (string)p.Attribute("comment"),
                        CveIds = p.Elements("cve").Select(x => x.Value).ToList(),
                        ReplacementPatches = p.Elements("replacement").Select(x => (Guid)x.Attribute("uid")).ToList(),
                        LanguageDownloads = p.Elements("download").Select(d => new LanguageDownload
                        {
                            LanguageId = (int)d.Attribute("lang"),
                            ShavlikFileName = (string)d.Attribute("file"),
                            Url = new Uri((string)d.Attribute("url")),
                            Size = (long)d.Attribute("size"),
                            DownloadMethod = (int?)d.Attribute("method"),
                            Sha256 = (string)d.Attribute("sha256")
                        }).ToList()
                    };
                }

                return c;
            }
            catch (Exception e) when (!(e is MetadataException))
            {
                throw new MetadataException($"Cannot read the catalog {path}: {e.Message}", e);
            }
        }
    }
}
