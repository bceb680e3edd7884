/*
 * Finds the install folder by searching every hive under HKEY_USERS breadth-first, then fills the
 * install path, icons, cleaned version and publisher from the executable in that folder. The
 * constructor runs the search once. An empty result or any exception leaves the fields unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Win32;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core.Products {
  public class EMule : Product {
    public EMule() {
      try {
        var installPath = this.GetEmuleRegistryInfo();

        if (!string.IsNullOrEmpty(installPath)) {
          installPath = Path.Combine(installPath, "emule.exe");
          this.InstallPath = Path.GetDirectoryName(installPath);
          this.DisplayIcon = installPath;
          this.ProductIcon = installPath;
          this.DisplayVersion = BinaryFileManager.GetVersionInformation(installPath);
          // The version text can carry a "Unicode" tag; it is removed and the rest trimmed, so
          // "0.50a Unicode" gives "0.50a".
          this.DisplayVersion = this.DisplayVersion.Replace("Unicode", string.Empty).Trim();
          this.Publisher = BinaryFileManager.GetPublisher(installPath);
          this.ProductDefaultUrl = "http://www.emule-project.net/home/perl/general.cgi?l=2&rm=download";
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Uses a queue for a breadth-first walk: each dequeued key is tested, its subkeys are opened
    /// and queued, and the key is closed. Returns the "Install Path" value of the first key whose
    /// full path contains the product segment and that has any value, or an empty string.
    /// </summary>
    internal string GetEmuleRegistryInfo() {
      var rootKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
      var que = new LinkedList<RegistryKey>();
      que.AddLast(rootKey);

      while (que.Count > 0) {
        rootKey = que.First.Value;
        que.RemoveFirst();

        if (rootKey == null) {
          continue;
        }

        // The lambda ignores the value name, so only the key path and the presence of some value
        // decide the match.
        if (rootKey != null && rootKey.GetValueNames().Where(name => rootKey.Name.Contains(@"eMule")).Any()) {
          try {
            var installPath = Registry.GetValue(rootKey.Name, "Install Path", string.Empty) as string;
            // Keys still queued are closed before returning, because the loop that would close
            // them stops here.
            foreach (var key in que) key?.Close();
            rootKey.Close();

            return !string.IsNullOrEmpty(installPath) ? installPath : string.Empty;
          } catch (Exception) { }
        }

        try {
          foreach (var subKeyName in rootKey.GetSubKeyNames()) {
            try {
              // A null result from OpenSubKey is queued and skipped on dequeue.
              que.AddLast(rootKey.OpenSubKey(subKeyName));
            } catch (UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {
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
