/*
 * Builds a product record from an install folder by pointing at the executable in its program
 * subfolder. It then cleans the path of argument placeholders and quotes before filling the
 * install path, icons and publisher. Any exception leaves the fields unset.
 */
using System;
using System.IO;

namespace Dalrotia.SoftwareUpdater.Core.Products {
  public class OpenOffice : Product {
    public OpenOffice(string path) {
      try {
        var openOfficeRegistryEntry = this.GetOpenOfficeRegistryEntry(path);

        if (!string.IsNullOrEmpty(openOfficeRegistryEntry)) {
          // Strips a %1 placeholder and double quotes so that only a plain file path remains.
          openOfficeRegistryEntry = openOfficeRegistryEntry.Replace("%1", string.Empty);
          openOfficeRegistryEntry = openOfficeRegistryEntry.Replace(@"""", string.Empty);
          openOfficeRegistryEntry = Utils.Helper.RemoveSurroundingQuotes(openOfficeRegistryEntry);

          this.InstallPath = Path.GetDirectoryName(openOfficeRegistryEntry);
          this.DisplayIcon = openOfficeRegistryEntry;
          this.ProductIcon = openOfficeRegistryEntry;
          this.Publisher = Utils.BinaryFileManager.GetPublisher(openOfficeRegistryEntry);
          this.ProductDefaultUrl = "https://www.openoffice.org/";
        }
      } catch (Exception) { }
    }

    /// <summary>
    /// Returns the executable path under the folder's program subfolder, or an empty string when
    /// the folder is empty or missing; the file itself is not checked.
    /// </summary>
    private string GetOpenOfficeRegistryEntry(string path) {
      string fullpath = string.Empty;
      if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) {
        fullpath = Path.Combine(path, @"program\soffice.exe");
      }
      return fullpath;
    }
  }
}
