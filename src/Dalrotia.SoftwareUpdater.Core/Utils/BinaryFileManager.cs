using System;
using System.Diagnostics;
using System.Drawing;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    /// <summary>
    /// Reads what a binary tells about itself: its version resource and its embedded icon.
    /// </summary>
    public static class BinaryFileManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The file version text as the version resource holds it (e.g. "1, 2, 3, 4").
        /// </summary>
        public static string GetVersionInformation(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        public static string GetPublisher(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).CompanyName;
        }

        /// <summary>
        /// The first icon embedded in the file, large or small; null if it holds none.
        /// </summary>
        public static Image ExtractIconFromFile(string path, bool large)
        {
            var largeIcons = new IntPtr[1];
            var smallIcons = new IntPtr[1];
            if (NativeMethods.ExtractIconEx(path, 0, largeIcons, smallIcons, 1) == 0)
            {
                return null;
            }

            try
            {
                var handle = large ? largeIcons[0] : smallIcons[0];
                return handle == IntPtr.Zero ? null : Icon.FromHandle(handle).ToBitmap();
            }
            finally
            {
                foreach (var handle in new[] { largeIcons[0], smallIcons[0] })
                {
                    if (handle != IntPtr.Zero) NativeMethods.DestroyIcon(handle);
                }
            }
        }

        /// <summary>
        /// The application's icon as a PNG data URI; null when no icon can be had.
        /// </summary>
        public static string GetApplicationIconString(string iconPath, bool large)
        {
            Image image = null;
            try
            {
                image = ExtractIconFromFile(Helper.ExtractFullPath(iconPath), large);
            }
            catch (Exception exception)
            {
                Logger.Info(exception);
            }

            var png = Helper.ImageToByteArrayString(image ?? Helper.GetImageSourceFromPath(iconPath));
            return png == null ? null : "data:image/png;base64," + png;
        }
    }
}
