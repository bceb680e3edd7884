/*
 * Stores one licence object as JSON in a single file and reads it back. Update narrows the file's
 * access rights and then rewrites it, TryGet turns any failure into false with a null licence, and
 * Clear deletes the file. Each instance serializes these calls through one lock, and the
 * FileShare.None opens keep other handles out while a read or write is in progress. Serialization
 * and access-rights work go to IJsonParser and IFileAccessRights, which default to JsonParser and
 * FileAccessRights.
 */
using System;
using System.IO;
using System.Security.Principal;
using Dalrotia.SoftwareUpdater.Licensing;

namespace Dalrotia.SoftwareUpdater.Licensing
{
    /// <summary>
    /// Threads safe license cache reader
    /// </summary>
    public class JsonLicenseCache
    {
        private readonly IFileAccessRights fileAccessRights;

        private readonly FileInfo licenseCacheFileInfo;
        private readonly object lockObject = new object();
        private readonly IJsonParser jsonParser;

        /// <summary>
        /// Passed to RemoveAccessRights together with the file's current ACL; the listed SID types
        /// are the local system and administrator accounts.
        /// </summary>
        private readonly WellKnownSidType[] excludeSidTypes = new[]
        {
            WellKnownSidType.LocalSystemSid,
            WellKnownSidType.AccountAdministratorSid,
            WellKnownSidType.BuiltinAdministratorsSid
        };

        /// <summary>
        /// A private parameterless constructor leaves no public way to create a cache without a
        /// file.
        /// </summary>
        private JsonLicenseCache()
        {
        }

        public JsonLicenseCache(FileInfo licenseCacheFileInfo) : this(licenseCacheFileInfo, new JsonParser(), new FileAccessRights())
        {
        }

        public JsonLicenseCache(FileInfo licenseCacheFileInfo, IJsonParser jsonParser) : this(licenseCacheFileInfo, jsonParser, new FileAccessRights())
        {
        }

        public JsonLicenseCache(FileInfo licenseCacheFileInfo, IJsonParser jsonParser, IFileAccessRights fileAccessRights)
        {
            this.licenseCacheFileInfo = licenseCacheFileInfo;
            if (licenseCacheFileInfo == null)
            {
                throw new ArgumentNullException(nameof(licenseCacheFileInfo));
            }

            // jsonParser is not null-checked, so a null parser fails only when Update or TryGet
            // runs. A null fileAccessRights is accepted, and Update then skips the rights step
            // through ?.
            this.jsonParser = jsonParser;
            this.fileAccessRights = fileAccessRights;
        }

        public void Update(Dalrotia.SoftwareUpdater.Licensing.ResourceTypes.License license)
        {
            lock (this.lockObject)
            {
                // OpenOrCreate keeps any existing content, so SetLength(0) truncates it before
                // writing. Without that step, a shorter JSON would leave trailing bytes of the old
                // one.
                using (var fileStream = new FileStream(this.licenseCacheFileInfo.FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    // Only these accounts have access to the license.json file
                    this.fileAccessRights?.RemoveAccessRights(this.licenseCacheFileInfo.FullName, fileStream.GetAccessControl(), this.excludeSidTypes);

                    fileStream.SetLength(0);
                    jsonParser.SerializeObjectToJsonFileStream(fileStream, license);
                }
            }
        }

        public void Clear()
        {
            lock (lockObject)
            {
                // File.Delete does nothing when the file does not exist, so clearing twice is
                // harmless.
                File.Delete(this.licenseCacheFileInfo.FullName);
            }
        }

        public bool TryGet(out Dalrotia.SoftwareUpdater.Licensing.ResourceTypes.License license)
        {
            try
            {
                lock (this.lockObject)
                {
                    // A missing file throws FileNotFoundException, which the catch turns into
                    // false. Parse errors and a file held open elsewhere are handled the same way.
                    using (var fileStream = new FileStream(this.licenseCacheFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        license = this.jsonParser.DeserializeJsonFromFileStreamToObject(fileStream);
                    }
                }
            }
            catch (Exception)
            {
                license = null;
                return false;
            }

            return true;
        }
    }
}
