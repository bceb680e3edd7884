using System;
using System.IO;
using System.Threading;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    /// <summary>
    /// Holds a file open for reading and lets others only read it, so the file that passed a
    /// check cannot be replaced before it is loaded or launched.
    /// </summary>
    public sealed class FileLockHandle : IDisposable
    {
        private FileStream stream;

        private FileLockHandle(FileStream stream)
        {
            this.stream = stream;
        }

        public static FileLockHandle CreateFileAndSetWithReadAccess(string path)
        {
            return new FileLockHandle(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public void Release()
        {
            stream?.Dispose();
            stream = null;
        }

        public void Dispose()
        {
            Release();
        }
    }

    /// <summary>
    /// Recursive file search.
    /// </summary>
    public static class FindFile
    {
        public class FileFoundEventArgs : EventArgs
        {
            public FileFoundEventArgs(string fullPath)
            {
                FullPath = fullPath;
            }

            public string FullPath { get; }
        }

        /// <summary>
        /// Calls onFound for every file below path; folders that cannot be read are skipped.
        /// </summary>
        public static void AllFilesIn(string path, Action<FileFoundEventArgs> onFound)
        {
            try
            {
                foreach (var file in Directory.GetFiles(path))
                {
                    onFound(new FileFoundEventArgs(file));
                }

                foreach (var directory in Directory.GetDirectories(path))
                {
                    AllFilesIn(directory, onFound);
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
            }
        }
    }

    public static class FileInfoExtensions
    {
        public static bool IsSymbolicLink(this FileInfo file)
        {
            return file.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        /// <summary>
        /// More than one name links to the file's data. Where the link count cannot be read, the
        /// file is not known to be a hard link.
        /// </summary>
        public static bool IsHardLink(this FileInfo file)
        {
            using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                NativeMethods.ByHandleFileInformation info;
                try
                {
                    return NativeMethods.GetFileInformationByHandle(stream.SafeFileHandle, out info) && info.NumberOfLinks > 1;
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }
    }

    public static class WindowsInfo
    {
        public static string OsPlatform => Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
    }

    /// <summary>
    /// The machine-wide semaphore a running job holds while the program must not be updated.
    /// </summary>
    public static class GlobalSemaphoreHelper
    {
        public const string BusySemaphoreName = @"Global\Dalrotia.SoftwareUpdater.Busy";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True while someone holds the semaphore; false when it is free or does not exist.
        /// </summary>
        public static bool IsBusy()
        {
            try
            {
                using (var semaphore = Semaphore.OpenExisting(BusySemaphoreName))
                {
                    if (!semaphore.WaitOne(0))
                    {
                        return true;
                    }

                    semaphore.Release();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }

            return false;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtendedVersionInformationAttribute : Attribute
    {
        public ExtendedVersionInformationAttribute(string extendedVersionInformation)
        {
            ExtendedVersionInformation = extendedVersionInformation;
        }

        public string ExtendedVersionInformation { get; }
    }
}
