using System;
using System.IO;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Utils;
using NLog;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    /// <summary>
    /// Deletes files older than 48 hours under the download folder in common application data, then
    /// removes subfolders left empty.
    /// </summary>
    class DownloadFolderSanitizer
    {
        private readonly string downloadFolderName = Path.Combine("Dalrotia", "SoftwareUpdater", "TempRepository");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal String DownloadFolderFullPath { get; private set; }

        public DownloadFolderSanitizer()
        {
            DownloadFolderFullPath = GetDownloadFolderPath();
        }

        public DownloadFolderSanitizer(string directoryName)
        {
            // Replaces the default relative folder name; it is still combined under common
            // application data.
            downloadFolderName = directoryName;
            DownloadFolderFullPath = GetDownloadFolderPath();
        }

        public void Sanitize()
        {
            Logger.Debug("Sanitizing temp download directory (deleting everything older than 48 hours)");
            try
            {
                try
                {
                    // A limit of 0 is passed for the log files; failures here are only warned and
                    // do not stop the download cleanup.
                    var truncator = new FileTrimmer(0, ProductInfo.FullLogfilePath, "*.log");
                    truncator.Truncate();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Sanitizer warning:");
                    Logger.Warn(ex.Message);
                    Logger.Warn(ex.StackTrace);
                }

                // Throws if the root folder is missing, which is caught by the outer handler and
                // skips all cleanup.
                foreach (var directory in Directory.GetDirectories(DownloadFolderFullPath))
                {
                    try
                    {
                        var currentFullPath = Path.GetFullPath(directory);
                        SanitizeFolder(directory);

                        var filesInDirectory = Directory.GetFiles(currentFullPath);
                        var foldersInDirectory = Directory.GetDirectories(currentFullPath);

                        // Only subfolders that ended up fully empty are removed; a failure on one
                        // folder is ignored so the others still run.
                        if (filesInDirectory.Length == 0 && foldersInDirectory.Length == 0)
                        {
                            var dir = new DirectoryInfo(directory);
                            dir.Delete();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Null means the root folder itself, cleaned after its subfolders.
                SanitizeFolder(null);
                Logger.Debug("Sanitizer complete");
            }
            catch (Exception ex)
            {
                Logger.Error("Sanitizer failure:");
                Logger.Error(ex.Message);
                Logger.Error(ex.StackTrace);
            }
        }

        /// <summary> Gets the full path for the root download folder. It is constructed by appending the default directory name to the path of the common application data folder. </summary>
        /// <returns> The root folder path. </returns>
        internal String GetDownloadFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), downloadFolderName);
        }

        /// <summary> Gets the full file path for all files from a specified directory. </summary>
        /// <param name="folder">
        /// The desired folder path. If no value is passed it will use the root folder
        /// set in the class constructor.
        /// </param>
        /// <returns> A one or multi dimensional string array with file paths. </returns>
        internal string[] GetFileList(string folder = null)
        {
            var downloadFolderFullPath = folder ?? DownloadFolderFullPath;

            if (!Directory.Exists(downloadFolderFullPath))
            {
                // Returns null, not an empty array, when the folder is missing.
                return null;
            }

            return Directory.GetFiles(downloadFolderFullPath);
        }

        /// <summary> Gets the date and time the specified file was created at. </summary>
        internal DateTime? GetCreationDate(string fullFilePath)
        {
            if (!File.Exists(fullFilePath))
            {
                return null;
            }

            return File.GetCreationTime(fullFilePath);
        }

        /// <summary> Deletes a specified file. </summary>
        /// <returns> True if the file was deleted successfully and false if an error was encountered during the process. </returns>
        internal bool DeleteFile(string fullFilePath)
        {
            try
            {
                if (File.Exists(fullFilePath))
                {
                    File.Delete(fullFilePath);
                    return true;
                }

                return false;
            }
            catch (System.Exception)
            {
                Logger.Error("The Sanitizer failed to delete: " + fullFilePath);
                return false;
            }
        }

        internal void SanitizeFolder(string folderPath)
        {
            var fileList = GetFileList(folderPath);
            var currentTime = DateTime.Now;

            // A null file list from a missing folder throws here.
            foreach (string filePath in fileList)
            {
                DateTime? fileCreationTime = GetCreationDate(filePath);

                if (fileCreationTime != null)
                {
                    // Creation time, not modification time, decides age; exactly 48 hours is kept.
                    if ((currentTime - fileCreationTime.Value).TotalHours > 48)
                    {
                        DeleteFile(filePath);
                        // Logged even when the delete failed or the file was already gone.
                        Logger.Debug("Sanitizer: Deleting file " + filePath);
                    }
                }
            }
        }
    }
}
