/*
 * Manages Windows file and folder ACLs and writes updater files under them. It can delete files
 * quietly, open a folder to Everyone, strip the built-in Users group from a folder, and create or
 * rewrite files that Everyone may only read while chosen built-in accounts get full control. It
 * can also hand large content to a service in chunks. Public methods catch exceptions, log them
 * through NLog and report success as a bool. Every read-only path builds its rules through
 * GetReadOnlyFileSecurity. That method either fills a fresh FileSecurity for File.Create or
 * extends one that SetFileAsReadOnly has emptied.
 */
namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    using Base;
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading.Tasks;
    using NLog;

    public static class FileSecurityExtension
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Logs the deletion even when the file did not exist, and swallows any exception without
        /// logging it.
        /// </summary>
        public static void RemoveFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                Logger.Info("{0} is deleted.", fileName);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// sets everyone to full access to all files and subdirectories in specified directory
        /// </summary>
        public static bool SetFullAccessForEveryoneToFolder(string folderPath)
        {
            try
            {
                Logger.Debug("Start modify ACL (Everyone to {0})", folderPath);
                var accessControl = new DirectoryInfo(folderPath).GetAccessControl();
                // Protecting with preserve set to false blocks inheritance from the parent and
                // drops the inherited rules, so only the existing explicit rules plus the two
                // Everyone rules below remain.
                accessControl.SetAccessRuleProtection(true, false);
                var everyoneAccount = Helper.GetWindowsAccountName(WellKnownSidType.WorldSid);
                // This rule is InheritOnly with container and object inheritance, so it reaches
                // subfolders and files but not the folder itself. The rule added next covers the
                // folder itself.
                accessControl.AddAccessRule(
                    new FileSystemAccessRule(
                        everyoneAccount,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly,
                        AccessControlType.Allow));
                accessControl.AddAccessRule(
                    new FileSystemAccessRule(
                        everyoneAccount,
                        FileSystemRights.FullControl,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                // The descriptor read earlier is only an in-memory copy; nothing changes on disk
                // until this call.
                Directory.SetAccessControl(folderPath, accessControl);
                Logger.Debug("Completed modify ACL (Everyone to {0})", folderPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }
        
        public static bool MakeFolderUnaccessibleForUsers(string folderPath)
        {
            try
            {
                Logger.Debug("Start modify ACL");
                // Files are converted to explicit rules first, so they keep their current rights
                // once the folder's Users rule is removed. TopDirectoryOnly leaves subfolders
                // inheriting, so they follow the folder's new ACL.
                ConvertInheritedAclToExplicitForFilesInFolder(folderPath, SearchOption.TopDirectoryOnly);
                RemoveInheritanceAndUserRightsFromAcl(folderPath);
                Logger.Debug("Modify ACL completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        public static string GetUsername(WellKnownSidType sidType)
        {
            // Translates the well-known SID into its localized account name, which is the form
            // that NTAccount-typed rules report.
            return new SecurityIdentifier(sidType, null)
                .Translate(typeof(NTAccount))
                .ToString();
        }

        private static void RemoveInheritanceAndUserRightsFromAcl(string folderPath)
        {
            // Inherited rules must become explicit before they can be removed. Otherwise a Users
            // rule inherited from the parent would survive the removal step.
            ConvertInheritedAclToExplicitForFolder(folderPath);
            RemoveUserRightsFromAclForFolder(folderPath);
        }

        private static void RemoveUserRightsFromAclForFolder(string folderPath)
        {
            // Re-reads the descriptor, because the conversion above has already been written to
            // disk.
            var existingDs = new DirectoryInfo(folderPath).GetAccessControl();
            // Every rule whose account name equals the built-in Users name is collected into a
            // list first. Each one is then removed with exact-match removal. The Users name is
            // resolved again for each rule.
            existingDs
                .GetAccessRules(true, true, typeof(NTAccount))
                .OfType<FileSystemAccessRule>()
                .Where(ac => ac.IdentityReference.Value == GetUsername(WellKnownSidType.BuiltinUsersSid))
                .ToList()
                .ForEach(ar => existingDs.RemoveAccessRuleSpecific(ar));
            Directory.SetAccessControl(folderPath, existingDs);
        }

        private static void ConvertInheritedAclToExplicitForFolder(string folderPath)
        {
            var accessControl = new DirectoryInfo(folderPath).GetAccessControl();
            // Setting protection with preserve set to true copies the inherited rules as explicit
            // ones, so effective access does not change at this point.
            accessControl.SetAccessRuleProtection(true, true);
            Directory.SetAccessControl(folderPath, accessControl);
        }

        private static void ConvertInheritedAclToExplicitForFilesInFolder(string folderPath, SearchOption searchOption)
        {
            foreach (var fileName in Directory.GetFiles(folderPath, "*", searchOption))
            {
                var accessControl = new FileInfo(fileName).GetAccessControl();
                accessControl.SetAccessRuleProtection(true, true);
                File.SetAccessControl(fileName, accessControl);
            }
        }
        
        public static bool CreateFileAsReadOnly(string fileName, bool fullAccessAdmin, bool fullAccessSystem, bool fullAccessService)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    // Attaching the security at creation means a new file never exists under the
                    // default inherited ACL. The call to SetFileAsReadOnly below then also
                    // normalizes files that already existed.
                    File.Create(fileName, 4096, FileOptions.None, GetReadOnlyFileSecurity(null, fullAccessAdmin, fullAccessSystem, fullAccessService)).Close();
                }

                return SetFileAsReadOnly(fileName, fullAccessAdmin, fullAccessSystem, fullAccessService);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        public static bool SaveSecure(this ServiceWrapper service, string fileName, string content, bool appendOnly, bool async)
        {
            try
            {
                // In async mode the method returns true at once, before any chunk is written. The
                // background result is discarded; failures are only logged inside the private
                // overload.
                if (async)
                {
                    Task.Run(() =>
                            {
                                SaveSecure(service, fileName, content, appendOnly);
                            });

                    return true;
                }
              
                return SaveSecure(service, fileName, content, appendOnly);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        public static bool SetFileAsReadOnly(string fileName, bool fullAccessAdmin, bool fullAccessSystem, bool fullAccessService)
        {
            try
            {
                Logger.Debug("Start modify ACL");
                var accessControl = File.GetAccessControl(fileName);

                // Removes every file-system rule, both explicit and inherited, from the in-memory
                // descriptor. The resulting ACL then holds only the rules added below.
                foreach (AuthorizationRule ar in accessControl.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (ar is FileSystemAccessRule fileSystemRule)
                        accessControl.RemoveAccessRule(fileSystemRule);
                }

                // Blocks inheritance and discards inherited rules, so parent folder permissions
                // cannot widen access to the file.
                accessControl.SetAccessRuleProtection(true, false);
                accessControl = GetReadOnlyFileSecurity(accessControl, fullAccessAdmin, fullAccessSystem, fullAccessService);

                File.SetAccessControl(fileName, accessControl);
                Logger.Debug("Modify ACL completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        public static bool WriteFileAsReadOnly(string fileName, string content, bool append)
        {
            try
            {
                // Records whether this call created the file. The delete-and-retry path is taken
                // only for a file that already existed and whose ACL could not be set.
                var created = false;

                if (!File.Exists(fileName))
                {
                    File.Create(fileName, 4096, FileOptions.None, GetReadOnlyFileSecurity(null, true, true, true)).Close();
                    created = true;
                }

                var success = SetFileAsReadOnly(fileName, true, true, true);

                if (!success && !created)
                {
                    // delete & retry
                    Logger.Error("Can not set ACL! Delete and try again!!");
                    File.Delete(fileName);
                    File.Create(fileName, 4096, FileOptions.None, GetReadOnlyFileSecurity(null, true, true, true)).Close();
                    success = SetFileAsReadOnly(fileName, true, true, true);
                }

                // Logs the failure but goes on writing the content. The return value reflects only
                // whether the write itself threw.
                if (!success)
                {
                    // error
                    Logger.Error("Still Error setting ACL");
                }

                if (append)
                {
                    File.AppendAllText(fileName, content, Encoding.UTF8);
                }
                else
                {
                    File.WriteAllText(fileName, content, Encoding.UTF8);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        #region #Private

        /// <summary>
        /// Adds Allow rules without inheritance flags: Read for Everyone, plus FullControl for
        /// Administrators, LocalSystem or LocalService as requested. Returns null if resolving an
        /// account or adding a rule throws.
        /// </summary>
        private static FileSecurity GetReadOnlyFileSecurity(FileSecurity fileSecurity, bool fullAccessAdmin, bool fullAccessSystem, bool fullAccessService)
        {
            try
            {
                if (fileSecurity == null)
                {
                    fileSecurity = new FileSecurity();
                }

                var everyoneAccount = Helper.GetWindowsAccountName(WellKnownSidType.WorldSid);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(everyoneAccount, FileSystemRights.Read, AccessControlType.Allow));

                if (fullAccessAdmin)
                {
                    var administratorsAccount = Helper.GetWindowsAccountName(WellKnownSidType.BuiltinAdministratorsSid);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(administratorsAccount, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                if (fullAccessSystem)
                {
                    var localSystemAccount = Helper.GetWindowsAccountName(WellKnownSidType.LocalSystemSid);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(localSystemAccount, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                if (fullAccessService)
                {
                    var localServiceAccount = Helper.GetWindowsAccountName(WellKnownSidType.LocalServiceSid);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(localServiceAccount, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                return fileSecurity;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns false without calling the service when the service is null or the content is
        /// null or empty.
        /// </summary>
        private static bool SaveSecure(ServiceWrapper service, string fileName, string content, bool appendOnly)
        {
            try
            {
                if (service == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(content))
                {
                    return false;
                }

                Logger.Debug("SaveSecure Start: {0} - {1}", fileName, appendOnly);

                // split to smaller chunks
                var chunkSize = 64000;
                // let's set a safe maximum of 100 chunks so that it doesn't hang permanently in case of an bug in our code
                for (var chunkCount = 0; chunkCount * chunkSize < content.Length && chunkCount < 100; chunkCount++)
                {
                    Logger.Info("Saving loop {0} - {1} ", chunkCount, fileName);
                    // Example with 150000 characters: chunk 0 covers 0 to 63999, and chunk 1
                    // covers 64000 to 127999. Chunk 2 starts at 128000 with length 22000, and it
                    // is the last chunk because 3 × 64000 = 192000 ≥ 150000.
                    var chunkLength = Math.Min(chunkSize, content.Length - chunkCount * chunkSize);
                    var isLastChunk = (chunkCount + 1) * chunkSize >= content.Length;
                    var partContent = content.Substring(chunkCount * chunkSize, chunkLength);

                    // write next part
                    var saveResult = Base.Instance.GetSafeServiceInstance(service).AddContentToFileAndSaveSecure(fileName, partContent, appendOnly, isLastChunk);

                    if (saveResult < 0)
                    {
                        throw new ArgumentException("Error saving file");
                    }

                    if (saveResult == 0)
                    {
                        Logger.Info("Successful secure save [{0}]", fileName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        #endregion
    }
}
