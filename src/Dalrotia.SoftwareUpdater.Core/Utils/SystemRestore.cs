/*
 * Drives the WMI SystemRestore class in root\default to enable or disable System Restore on the
 * system drive and to create restore points. CreateRestorePoint enables restore, checks that it is
 * available and then asks WMI for a restore point. It returns 10 on success or a negative
 * RestoreFailTypes value. The enable and disable helpers catch every exception and report only
 * true or false.
 */
using System;
using System.IO;
using System.Management;
using System.Text;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    // ReSharper disable once InconsistentNaming
    public static class SystemRestore
    {
        /// <summary>
        /// Failure codes are negative so callers can tell them apart from the positive success
        /// value 10.
        /// </summary>
        public enum RestoreFailTypes
        {
            EnableWMI = -0x10,
            NoDLLFound = -0x20,
            SYSRestoreNotAvail = -0x40,
            CreationFailed = -0x80
        }

        public static bool DisableSystemRestoreWmi()
        {
            try
            {
                // A system directory such as C:\Windows\System32 gives the root C:\.
                var drive = Path.GetPathRoot(Environment.SystemDirectory);

                // Disable restore on the drive where Windows is installed
                var scope = new ManagementScope(@"\\localhost\root\default");
                var path = new ManagementPath("SystemRestore");
                var options = new ObjectGetOptions();
                ManagementClass wmi = new ManagementClass(scope, path, options);
                var inParams = wmi.GetMethodParameters("Disable");
                inParams["Drive"] = drive;
                // The method's ReturnValue is not read, so true only means that no exception was
                // thrown.
                wmi.InvokeMethod("Disable", inParams, null);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static bool EnableSystemRestoreWmi()
        {
            try
            {
                var drive = Path.GetPathRoot(Environment.SystemDirectory);

                // Enable restore on the drive where Windows is installed
                var scope = new ManagementScope(@"\\localhost\root\default");
                var path = new ManagementPath("SystemRestore");
                var options = new ObjectGetOptions();
                ManagementClass wmi = new ManagementClass(scope, path, options);
                var inParams = wmi.GetMethodParameters("Enable");
                // WaitTillEnabled makes the call block until restore is on.
                inParams["WaitTillEnabled"] = true;
                inParams["Drive"] = drive;
                wmi.InvokeMethod("Enable", inParams, null);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static int CreateRestorePoint(string description)
        {
            try
            {
                // EnableSystemRestoreWmi catches its own exceptions and its bool result is
                // ignored, so the availability check below decides whether to go on.
                EnableSystemRestoreWmi();
            }
            catch (Exception)
            {
                return (int)RestoreFailTypes.EnableWMI;
            }

            if (!SysRestoreAvailable())
            {
                return (int)RestoreFailTypes.SYSRestoreNotAvail;
            }

            try
            {
                var scope = new ManagementScope(@"\\localhost\root\default");
                var path = new ManagementPath("SystemRestore");
                var options = new ObjectGetOptions();
                ManagementClass wmi = new ManagementClass(scope, path, options);
                var inParams = wmi.GetMethodParameters("CreateRestorePoint");

                // Set the input parameters
                inParams["Description"] = description;

                //BEGIN_SYSTEM_CHANGE
                inParams["RestorePointType"] = 12; //MODIFY_SETTINGS;
                inParams["EventType"] = 100;//BEGIN_SYSTEM_CHANGE

                // Execute the method and obtain the return values.
                var outParams = wmi.InvokeMethod("CreateRestorePoint", inParams, null);
                // Any nonzero ReturnValue from WMI counts as a creation failure.
                if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                    return (int)RestoreFailTypes.CreationFailed;

                // A positive result means the WMI call returned 0 (success) without an exception.
                return 10;
            }
            catch (Exception)
            {
                return (int)RestoreFailTypes.CreationFailed;
            }
        }

        public static bool SysRestoreAvailable()
        {
            // Without a compatibility manifest, Windows 8 and later report 6.2, which the 6.x
            // branch below accepts.
            int winMajor = Environment.OSVersion.Version.Major;
            int winMinor = Environment.OSVersion.Version.Minor;

            // SearchPath writes the found path here, and the length of 260 passed to it must not
            // exceed this capacity.
            var dllBuffer = new StringBuilder(260);

            // First, look for srclient.dll
            if(NativeMethods.SearchPath(null, "srclient.dll", null, 260, dllBuffer, null) != 0)
                return true;

            // Windows ME
            if (winMajor == 4 && winMinor == 90)
                return true;

            // XP 32bit/64bit
            if (winMajor == 5 && winMinor == 1)
                return true;

            // Vista
            if (winMajor == 6 && winMinor == 0)
                return true;

            // Windows 7
            if (winMajor == 6 && winMinor >= 1)
                return true;

            // Windows 10
            if (winMajor == 10 && winMinor >= 0)
                return true;

            // Reached when srclient.dll is not on the search path and the version matches none of
            // the branches above, for example 5.2 or 11.0.
            return false;
        }
    }
}
