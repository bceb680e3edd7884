/*
 * Finds the install folder by searching every hive under HKEY_USERS breadth-first, then fills the
 * install path, icons, version and publisher from the executable in that folder. The constructor
 * runs the search once. An empty result or any exception leaves the fields unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Win32;

namespace Dalrotia.SoftwareUpdater.Core.Products {
  public class AmazonKindle : Product {
    public AmazonKindle() {
      try {
        var installPath = this.GetKindleRegistryInfo();

        if (!string.IsNullOrEmpty(installPath)) {
          installPath = Path.Combine(installPath, "kindle.exe");
          this.InstallPath = Path.GetDirectoryName(installPath);
          this.DisplayIcon = installPath;
          this.ProductIcon = installPath;
          this.DisplayVersion = Utils.BinaryFileManager.GetVersionInformation(installPath);
          this.Publisher = Utils.BinaryFileManager.GetPublisher(installPath);
          this.ProductDefaultUrl = "https://www.amazon.com/gp/kindle/pc/download";
        }
      } catch (Exception) { }
    }

    /// <summary>
    /// Uses a queue for a breadth-first walk: each dequeued key is tested, its subkeys are opened
    /// and queued, and then the key is closed. Returns the InstallDir value of the first key whose
    /// full path contains the install segment and that holds at least one value, or an empty
    /// string.
    /// </summary>
    internal string GetKindleRegistryInfo() {
      var rootKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
      var que = new LinkedList<RegistryKey>();
      que.AddLast(rootKey);

      while (que.Count > 0) {
        rootKey = que.First.Value;
        que.RemoveFirst();

        if (rootKey == null) {
          continue;
        }

        // The lambda ignores the value name, so this is true whenever the key path matches and the
        // key has any value at all.
        if (rootKey != null && rootKey.GetValueNames().Where(name => rootKey.Name.Contains(@"Amazon\Kindle\Install")).Any()) {
          try {
            var installDir = Registry.GetValue(rootKey.Name, "InstallDir", string.Empty) as string;
            // Keys still waiting in the queue are closed before the early return, because no later
            // step would close them.
            foreach (var key in que) key?.Close();
            rootKey.Close();
            return !string.IsNullOrEmpty(installDir) ? installDir : string.Empty;
          } catch (Exception) { }
        }

        try {
          foreach (var subKeyName in rootKey.GetSubKeyNames()) {
            try {
              // OpenSubKey returns null for a missing subkey; a null entry is queued and then
              // skipped when it is dequeued.
              que.AddLast(rootKey.OpenSubKey(subKeyName));
            } catch (UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {
            } catch (ArgumentNullException) {
            } catch (ArgumentException) {
            } catch (Exception) {
            }
          }
        }
        catch (IOException) { }

        rootKey.Close();
      }

      return string.Empty;
    }
  }
}
