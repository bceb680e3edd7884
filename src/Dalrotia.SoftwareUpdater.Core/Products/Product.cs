using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.Core.Communication;
using Dalrotia.SoftwareUpdater.Core.Enums;

namespace Dalrotia.SoftwareUpdater.Core.Products
{
    /// <summary>
    /// What every product shows: its name, version, update state and download page. An EventArgs,
    /// as products are handed on with UI events.
    /// </summary>
    [DataContract]
    public class BaseProduct : EventArgs
    {
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string DisplayVersion { get; set; }
        [DataMember] public string ProductDefaultUrl { get; set; }
        [DataMember] public ProductsGroup Group { get; set; }
        [DataMember] public int MaxSeverity { get; set; }
    }

    /// <summary>
    /// One installed application or driver and its update state, as it passes between service,
    /// client and page (the property names are the page's contract).
    /// </summary>
    [DataContract]
    public class Product : BaseProduct
    {
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public string Guid { get; set; }
        [DataMember] public string ProgramName { get; set; }
        [DataMember] public string ProductIdDalrotia { get; set; }
        [DataMember] public string NameAndArchitecture { get; set; }
        [DataMember] public string DisplayIcon { get; set; }
        [DataMember] public string ProductIcon { get; set; }
        [DataMember] public string ProductIconBinary { get; set; }
        [DataMember] public string Publisher { get; set; }
        [DataMember] public string InstallLocation { get; set; }
        [DataMember] public string InstallPath { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string NewVersion { get; set; }
        [DataMember] public string LatestProductVersion { get; set; }
        [DataMember] public string ShavlikInformationJsonSerialized { get; set; }
        [DataMember] public string DriverClass { get; set; }
        [DataMember] public bool IsOutDated { get; set; }
        [DataMember] public bool UserInstallation { get; set; }
        [DataMember] public bool CanAutoUpdate { get; set; }
        [DataMember] public List<ProductInstallInfo> InstallInfos { get; set; }
    }

    /// <summary>
    /// One installer of a product update: where to get it, how to run it and where it lies.
    /// </summary>
    [DataContract]
    public class ProductInstallInfo
    {
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public string PackageId { get; set; }
        [DataMember] public string InstallParameter { get; set; }
        [DataMember] public string Language { get; set; }
        [DataMember] public string Url { get; set; }
        [DataMember] public long DownloadSize { get; set; }
        [DataMember] public DownloadMethod DownloadMethod { get; set; }
        [DataMember] public Uri BulletinPage { get; set; }
        [DataMember] public string BulletinId { get; set; }
        [DataMember] public string BulletinSummary { get; set; }
        [DataMember] public string BulletinTitle { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public int Severity { get; set; }
        [DataMember] public string LocalPath { get; set; }
        [DataMember] public bool DownloadExists { get; set; }
    }
}
