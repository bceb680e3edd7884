/*
 * Records product and driver events as diary entries in a diary file, one serialized entry per
 * line. Every public Add method builds a DiaryEntryRaw stamped with DateTime.UtcNow and hands it
 * to AddToDiary. AddToDiary checks that the timestamp is UTC, serializes the entry with
 * PrepareDiaryEntryText and saves it through the service wrapper in AddEntryToDiaryFile. Only when
 * that save reports success is the same text passed to InternalDiaryEventProxy, which raises its
 * event only while its SendNotification flag is set. The target path comes from the static
 * DiaryFilePath, shared by all instances, and falls back to the default path when it is null.
 */
using System;
using System.IO;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.ServiceMessageInspector;
using NLog;

namespace Dalrotia.SoftwareUpdater.DiaryStats
{
    public class DiaryWriter : IDiaryWriter
    {
        /// <summary>
        /// This is the only channel for writes. It is null when the service could not be created,
        /// in which case AddEntryToDiaryFile returns false and nothing is saved or announced.
        /// </summary>
        private ServiceWrapper serviceWrapper;

        public DiaryWriter()
        {
            serviceWrapper = Core.Base.Instance.CreateServiceWrapper(this, new WcfMessageEndpointBehavior());
            // A null wrapper does not stop construction. The instance can still be used, but every
            // later write fails and is only logged.
            if (serviceWrapper == null)
            {
                Logger.Error("Service not available, some functionality will not be available!");
            }
        }

        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Because this is static, setting it redirects the writes of every DiaryWriter. While it
        /// is null, AddToDiary uses GetDefaultDiaryFilePath.
        /// </summary>
        internal static string DiaryFilePath { get; set; }

        public void AddAllUptodateEntry()
        {
            // Product and Version are empty strings and Param is null. OtherVersion and
            // NameAndArchitecture keep their default values.
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.AllProductsUpToDate,
                Product = String.Empty,
                Version = String.Empty,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductLinkClicked(string productDisplayName, string productDisplayVersion, string productDefaultUrl)
        {
            // Param carries the URL, which makes this the only Add method here that stores a link.
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductLinkClicked,
                Product = productDisplayName,
                Version = productDisplayVersion,
                OtherVersion = String.Empty,
                Param = productDefaultUrl
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductModifyTriggeredEntry(string productName, string productVersion, string nameAndArchitecture)
        {
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductModifyTriggered,
                Product = productName,
                Version = productVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null,
            };
            AddToDiary(DiaryFilePath, entry);
        }
        /// <summary>
        /// Version holds the installed version and OtherVersion the newer one.
        /// AddProductUpdatedEntry uses the reverse pairing: there Version is the current version
        /// and OtherVersion the old one.
        /// </summary>
        public void AddProductOutdatedEntry(string productName, string currentProductVersion, string newProductVersion, string nameAndArchitecture)
        {
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductOutdated,
                Product = productName,
                Version = currentProductVersion,
                OtherVersion = newProductVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddDriverOutdatedEntry(string driverName, string currentDriverVersion, string newDriverVersion, string nameAndArchitecture)
        {
            // Same field layout as AddProductOutdatedEntry, with the driver name stored in
            // Product.
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.DriverOutdated,
                Product = driverName,
                Version = currentDriverVersion,
                OtherVersion = newDriverVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductRepairTriggeredEntry(string productName, string productVersion, string nameAndArchitecture)
        {
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductRepairTriggered,
                Product = productName,
                Version = productVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductsOutdatedCount(string numberOfOutdatedProducts, int count)
        {
            // The count is stored as text in Param, so 3 becomes "3". The product and version
            // fields are empty strings.
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductsOutdatedCount,
                Product = String.Empty,
                Version = String.Empty,
                OtherVersion = String.Empty,
                Param = count.ToString()
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddDriversOutdatedCount(string numberOfOutdatedDrivers, int count)
        {
            // Same layout as AddProductsOutdatedCount, under the driver entry type.
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.DriversOutdatedCount,
                Product = String.Empty,
                Version = String.Empty,
                OtherVersion = String.Empty,
                Param = count.ToString()
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductUninstalledEntry(string productName, string productVersion, string nameAndArchitecture)
        {
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductUninstalled,
                Product = productName,
                Version = productVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductUninstallTriggeredEntry(string productName, string productVersion, string nameAndArchitecture)
        {
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductUninstallTriggered,
                Product = productName,
                Version = productVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddProductUpdatedEntry(string productName, string currentProductVersion, string oldProductVersion, string nameAndArchitecture)
        {
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.ProductUpdated,
                Product = productName,
                Version = currentProductVersion,
                OtherVersion = oldProductVersion,
                NameAndArchitecture = nameAndArchitecture,
                Param = null
            };
            AddToDiary(DiaryFilePath, entry);
        }

        public void AddDriverUpdatedEntry(string id, bool done)
        {
            // Product, Version and OtherVersion are null and the id goes into NameAndArchitecture.
            // Param is a small JSON-style object: done true gives {"Done":"1"} and false gives
            // {"Done":"0"}. The doubled braces produce literal braces in string.Format.
            var entry = new DiaryEntryRaw
            {
                EntryDateTime = DateTime.UtcNow,
                EntryType = DiaryEntryType.DriverUpdated,
                Product = null,
                Version = null,
                OtherVersion = null,
                NameAndArchitecture = id,
                Param = string.Format("{{\"Done\":\"{0}\"}}", (done?1:0))
            };
            AddToDiary(DiaryFilePath, entry);
        }

        /// <summary>
        /// DiaryReader also uses this method, so the reader and writer agree on the default file.
        /// </summary>
        internal static string GetDefaultDiaryFilePath()
        {
            return ProductInfo.FullDiaryFilePath;
        }

        /// <summary>
        /// Returns the wrapper's save result, or false when there is no wrapper. AddToDiary uses
        /// this result to decide whether to raise the event.
        /// </summary>
        internal bool AddEntryToDiaryFile(string diaryFilePath, string entry)
        {
            if (serviceWrapper != null)
            {
                return serviceWrapper.SaveSecure(diaryFilePath, entry, true, false);
            }

            Logger.Error("No service available.");
            return false;
        }

        /// <summary>
        /// Adds a new entry to the diary file.
        /// </summary>
        /// <param name="diaryFilePath">File to save to. If null the default will be used.</param>
        /// <param name="entry">Entry to save</param>
        internal void AddToDiary(string diaryFilePath, DiaryEntryRaw entry)
        {
            try
            {
                // Entries built in this class always use DateTime.UtcNow, so this check only
                // rejects entries passed in by other callers of this internal method. A rejected
                // entry is logged and dropped, not converted.
                if (entry.EntryDateTime.Kind != DateTimeKind.Utc)
                {
                    Logger.Error("DateTime kind must be UTC");
                    return;
                }

                var text = PrepareDiaryEntryText(entry);
                // The fallback is applied here, so both a null argument and a null DiaryFilePath
                // end up at the default file.
                if (AddEntryToDiaryFile(diaryFilePath ?? GetDefaultDiaryFilePath(), text))
                {
                    // The event payload is the exact saved text, trailing newline included, and it
                    // is sent only after a successful save.
                    InternalDiaryEventProxy.Instance.CreateEvent(this, text);
                }
            }
            catch (Exception exception)
            {
                // Any exception, including one from serialization or from event handlers, is
                // logged and swallowed, so callers never see a diary failure.
                Logger.Error(exception);
            }
        }

        internal string PrepareDiaryEntryText(DiaryEntryRaw entry)
        {
            // The appended newline puts each entry on its own line. DiaryReader depends on this,
            // since it reads the file with ReadAllLines and deserializes each line separately.
            return Helper.SerializeObject<DiaryEntryRaw>(entry) + Environment.NewLine;
        }

        internal void SetServiceInterface(ServiceWrapper srv)
        {
            // Replaces the wrapper created in the constructor. Passing null makes every later save
            // return false.
            serviceWrapper = srv;
        }
    }
}
