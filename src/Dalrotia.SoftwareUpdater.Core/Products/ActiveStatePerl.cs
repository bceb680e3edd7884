/*
 * Builds a product record from a given executable path by swapping one executable file name in it
 * for another, then reading that file's version and publisher. Any exception leaves the fields
 * unset.
 */
using System;

namespace Dalrotia.SoftwareUpdater.Core.Products {
  public class ActiveStatePerl : Product {
    public ActiveStatePerl(string productIconPath) {
      // Change a2p.exe to perl.exe
      try {
        // If the name being replaced is absent, Replace returns the path unchanged, so the fields
        // then describe the passed file itself; a null path throws here and is swallowed.
        var productIconLocation = productIconPath.Replace("a2p.exe", "perl.exe");
        if (!string.IsNullOrEmpty(productIconLocation)) {
          this.DisplayIcon = productIconLocation;
          this.ProductIcon = productIconLocation;
          this.DisplayVersion = Utils.BinaryFileManager.GetVersionInformation(productIconLocation);
          this.Publisher = Utils.BinaryFileManager.GetPublisher(productIconLocation);
          this.ProductDefaultUrl = "http://www.activestate.com/activeperl/downloads";
        }
      } catch (Exception) { }
    }
  }
}
