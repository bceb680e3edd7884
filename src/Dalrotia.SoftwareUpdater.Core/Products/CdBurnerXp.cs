/*
 * Fills icon, publisher and download link on the product passed in, using the executable in its
 * install location; nothing is set when that location is empty or the file is absent.
 */
using System.IO;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core.Products {
  public class CdBurnerXp : Product {
    /// <summary>
    /// The wrapped product, which receives every value the constructor sets.
    /// </summary>
    Product product;

    public CdBurnerXp(Product product) {
      this.product = product;

      if (!product.InstallLocation.IsEmpty()) {
        var executablePath = Path.Combine(product.InstallLocation, @"cdbxpp.exe");

        if (System.IO.File.Exists(executablePath)) {
          product.ProductIcon = executablePath;
          product.DisplayIcon = executablePath;
          product.Publisher = BinaryFileManager.GetPublisher(executablePath);
          product.ProductDefaultUrl = "https://cdburnerxp.se/en/download";
        }
      }
    }
  }
}
