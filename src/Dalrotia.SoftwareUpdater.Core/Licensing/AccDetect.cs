using System;
using System.IO;
using System.Linq;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    class AccDetect
    {
        /// <summary>
        /// Returns true only when the host config can be read and contains the host name. A missing
        /// or unreadable file gives false.
        /// </summary>
        internal bool IsAcc()
        {
            try
            {
                // The path is built under the 32-bit Program Files folder, so the host config is
                // looked up only there.
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Dalrotia\Launcher\Dalrotia.ServiceHost.exe.config");
                // read all entries in config file
                string fileContent = File.ReadAllText(filePath);
                // if the config points to the ACC host, then the device is using the ACC
                if (fileContent.Contains("ssldev.oesacc.example"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // an unreadable config also counts as NOT using the ACC
            }
            return false;
        }
    }
}
