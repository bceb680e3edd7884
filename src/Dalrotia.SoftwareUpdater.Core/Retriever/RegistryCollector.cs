/*
 * Exports each listed registry key to a text file in the staging folder by running the system REG
 * tool, once with the 32-bit registry view and, on 64-bit Windows, again with the 64-bit view.
 * Each export waits up to ten seconds, and if REG finished but wrote no file, a "KEY NOT FOUND"
 * placeholder is written. Any exception stops the loop and is rethrown with only its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Dalrotia.SoftwareUpdater.Core.Retriever {
  public class RegistryCollector {
    private readonly string destinationDirectory;
    private readonly List<string> registryList;
    private string systemDrive;

    /// <summary>
    /// A backslash is appended to the destination so that file names join directly.
    /// </summary>
    public RegistryCollector(List<string> registryList, string destinationDirectory) {
      this.registryList = registryList;
      this.destinationDirectory = destinationDirectory + "\\";
      this.systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
    }

    public void Collect() {
      // export 32bit keys from node
      foreach (var registryKey in this.registryList) {
        try {
          // For example, "HKLM\SOFTWARE\X" becomes "@Registry32@.HKLM.SOFTWARE.X.txt" in the
          // staging folder.
          var keyName = registryKey.Replace("\\", ".");
          var fileName = this.destinationDirectory + @"@Registry32@." + keyName + ".txt";
          // "#" marks where double quotes go and is swapped afterwards, so paths with spaces stay
          // single arguments. /y overwrites an existing file, and /reg:32 selects the 32-bit view.
          var arguments = "EXPORT #" + registryKey + "# #" + fileName + "# /y /reg:32";
          arguments = arguments.Replace('#', '"');

          using (var regExe = new Process()) {
            regExe.StartInfo.CreateNoWindow = true;
            regExe.StartInfo.ErrorDialog = false;
            regExe.StartInfo.RedirectStandardError = true;
            regExe.StartInfo.RedirectStandardInput = true;
            regExe.StartInfo.RedirectStandardOutput = true;
            regExe.StartInfo.UseShellExecute = false;
            regExe.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            regExe.StartInfo.FileName = "REG";
            regExe.StartInfo.Arguments = arguments;
            regExe.EnableRaisingEvents = true;
            regExe.Start();

            // When the wait times out, nothing is checked or written for that key.
            if (regExe.WaitForExit(10000)) {
              if (!File.Exists(fileName)) {
                File.WriteAllText(fileName, "KEY NOT FOUND");
              }
            }
          }
        }
        catch (Exception e) {
          throw new Exception(e.Message);
        }
      }

      // export 64bit keys from node
      if (Environment.Is64BitOperatingSystem) {
        // Repeats the same steps with the 64-bit view and the "@Registry64@" prefix, so both
        // exports of a key sit side by side.
        foreach (var registryKey in this.registryList) {
          try {
            var keyName = registryKey.Replace("\\", ".");
            var fileName = this.destinationDirectory + @"@Registry64@." + keyName + ".txt";
            var arguments = "EXPORT #" + registryKey + "# #" + fileName + "# /y /reg:64";
            arguments = arguments.Replace('#', '"');

            using (var regExe = new Process()) {
              regExe.StartInfo.CreateNoWindow = true;
              regExe.StartInfo.ErrorDialog = false;
              regExe.StartInfo.RedirectStandardError = true;
              regExe.StartInfo.RedirectStandardInput = true;
              regExe.StartInfo.RedirectStandardOutput = true;
              regExe.StartInfo.UseShellExecute = false;
              regExe.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
              regExe.StartInfo.FileName = "REG";
              regExe.StartInfo.Arguments = arguments;

              regExe.EnableRaisingEvents = true;
              regExe.Start();

              if (regExe.WaitForExit(10000)) {
                if (!File.Exists(fileName)) {
                  File.WriteAllText(fileName, "KEY NOT FOUND");
                }
              }
            }
          }
          catch (Exception e) {
            throw new Exception(e.Message);
          }
        }
      }
    }
  }
}
