/*
 * Shrinks files matching a search pattern in one directory so that each keeps only its last
 * targetFileSize bytes. The file list is taken once, in the constructor. Truncate walks that list
 * and skips files that are smaller than the target or held open elsewhere. For the rest it copies
 * the tail into memory, cuts the file to the target length and writes the tail back from the
 * start, logging a failure on one file and going on to the next.
 */
using System;
using System.IO;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public class FileTrimmer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const int DefaultFileSize = 5242880; // 5 MB
        private readonly string[] filesInDirectory;
        private int targetFileSize;

        /// <summary>
        /// With an empty directory argument, filesInDirectory stays null, so the Length check in
        /// Truncate throws and the outer catch logs it at Info level.
        /// </summary>
        public FileTrimmer(int sizeInBytes, string directory, string pattern)
        {
            targetFileSize = sizeInBytes;
            if (!directory.IsEmpty())
            {
                filesInDirectory = Directory.GetFiles(directory, pattern);
            }
        }

        public void Truncate()
        {
            try
            {
                if (filesInDirectory.Length == 0)
                {
                    return;
                }

                // A size of 0 means DefaultFileSize, and the field keeps that value for later
                // calls.
                if (targetFileSize == 0)
                {
                    targetFileSize = DefaultFileSize;
                }

                foreach (var file in filesInDirectory)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);

                        if (fileInfo.Length < targetFileSize || this.IsFileInUse(fileInfo))
                        {
                            //Skip if file is smaller than target size, or file is in use.
                            continue;
                        }

                        using (var memorystream = new MemoryStream(targetFileSize))

                        using (var filestream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
                        {
                            // Example: for an 8,000,000-byte file and a 5,242,880-byte target, the
                            // stream is positioned at 2,757,120, so the copy takes the last
                            // 5,242,880 bytes.
                            filestream.Seek(-targetFileSize, SeekOrigin.End);
                            // CopyTo reads on to the end, however few bytes each read returns.
                            filestream.CopyTo(memorystream);
                            memorystream.Position = 0;
                            // Shortening first drops the old head; writing the saved tail from
                            // offset 0 then fills the whole new length.
                            filestream.SetLength(targetFileSize);
                            filestream.Position = 0;
                            memorystream.CopyTo(filestream);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info(ex);
            }
        }

        /// <summary>
        /// Opening with FileShare.None throws an IOException while any other handle is open. It
        /// also throws one when the file is missing, since FileNotFoundException derives from
        /// IOException, and both cases count as in use. Other exceptions pass up to the per-file
        /// catch in Truncate.
        /// </summary>
        protected virtual bool IsFileInUse(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            //file is not locked
            return false;
        }
    }
}
