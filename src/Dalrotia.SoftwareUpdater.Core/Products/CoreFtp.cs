/*
 * Derives the main executable from the uninstaller path and fills icon, version, publisher and
 * download link from it. Nothing is set if the uninstaller file does not exist.
 */
using System;
using System.Text.RegularExpressions;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core.Products {
  public class CoreFtp : Product {
    public CoreFtp(string uninstallString) {
      if (!uninstallString.IsEmpty()) {
        uninstallString = uninstallString.RemoveSurroundingQuotes();
      }

      // Quotes are stripped first so that File.Exists sees a plain path.
      if (System.IO.File.Exists(uninstallString)) {
        var productIconLocation = uninstallString.Replace("uninstall.exe", "coreftp.exe");
        if (!productIconLocation.IsEmpty()) {
          this.DisplayIcon = productIconLocation;
          this.ProductIcon = productIconLocation;

          // Commas become dots and all whitespace is dropped, so "1, 2, 0" ends as "1.2.0".
          var fileVersion = BinaryFileManager.GetVersionInformation(productIconLocation).Replace(',', '.');
          this.DisplayVersion = Regex.Replace(fileVersion, @"\s+", string.Empty);

          this.Publisher = BinaryFileManager.GetPublisher(productIconLocation);
          this.ProductDefaultUrl = "http://www.coreftp.com/";
        }
      }
    }
  }
}
