using System;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    /// <summary>
    /// Summary of the last scan.
    /// </summary>
    [DataContract]
    public class LastScanInfo
    {
        [DataMember] public DateTime LastScanTime { get; set; }
        [DataMember] public int CountOfInstalledApplications { get; set; }
        [DataMember] public int CountOfManagedProducts { get; set; }
        [DataMember] public int CountOfUnsupportedProducts { get; set; }
        [DataMember] public int CountOfUptodateProducts { get; set; }
        [DataMember] public int CountOfOutdatedProducts { get; set; }
    }

    /// <summary>
    /// The page's copy of a LastScanInfo.
    /// </summary>
    public class LastScanInfoEx : LastScanInfo
    {
        public LastScanInfoEx(LastScanInfo info)
        {
            Utils.Helper.CopySameProperties(info, this);
        }
    }

    /// <summary>
    /// A message from the service to the client (self-update, settings, diary, ...).
    /// </summary>
    [DataContract]
    public class GeneralMessageArg : EventArgs
    {
        [DataMember] public EMessageType MessageType { get; set; }
        [DataMember] public EMessage Message { get; set; }
        [DataMember] public object MessageObject { get; set; }
        [DataMember] public string MessageText { get; set; }
        [DataMember] public string MessageTextId { get; set; }
        [DataMember] public string MessageTitelId { get; set; }
    }

    /// <summary>
    /// A product's state changed through a job.
    /// </summary>
    [DataContract]
    public class ProductEventArg : EventArgs
    {
        [DataMember] public EProductChangeState ChangeState { get; set; }
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public Product NewProduct { get; set; }
        [DataMember] public string Error { get; set; }
        [DataMember] public EJobType Type { get; set; }
    }

    [DataContract]
    public class NotificationObject : EventArgs
    {
        [DataMember] public EMessage Message { get; set; }
        [DataMember] public EMessageType Type { get; set; }
    }

    /// <summary>
    /// The application's state as the launcher is told it (by name).
    /// </summary>
    public enum AppState
    {
        Uninitialized,
        Ready,
        Scan,
        GlobalScanDetect,
        Download,
        Error,
        ShuttingDown
    }

    public class StatusEventArg : EventArgs
    {
        public AppState State { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// One diary line as written to the diary file (its time in UTC).
    /// </summary>
    [DataContract]
    public class DiaryEntryRaw
    {
        [DataMember] public DateTime EntryDateTime { get; set; }
        [DataMember] public DiaryEntryType EntryType { get; set; }
        [DataMember] public string Product { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string OtherVersion { get; set; }
        [DataMember] public string NameAndArchitecture { get; set; }
        [DataMember] public string Param { get; set; }
    }

    /// <summary>
    /// A diary line as handed to the page.
    /// </summary>
    [DataContract]
    public class DiaryEntry : DiaryEntryRaw
    {
        public DiaryEntry()
        {
        }

        public DiaryEntry(DiaryEntryRaw raw)
        {
            Utils.Helper.CopySameProperties(raw, this);
        }
    }

    /// <summary>
    /// Result of a driver update: the devices updated.
    /// </summary>
    [DataContract]
    public class DriverUpdateResultInfo
    {
        [DataMember] public string[] DeviceIds { get; set; }
    }

    /// <summary>
    /// Windows Update information of the client layer.
    /// </summary>
    public class WinUpdate
    {
    }

    /// <summary>
    /// An application found under the registry's App Paths.
    /// </summary>
    public class RegistryAppInfo
    {
        public string Path { get; set; }
        public string FilePath { get; set; }
        public string Filename { get; set; }
        public bool X64 { get; set; }
    }
}
