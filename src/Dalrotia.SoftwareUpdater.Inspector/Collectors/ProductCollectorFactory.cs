using System;
using System.Collections.Generic;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;

namespace Dalrotia.SoftwareUpdater.Inspector.Collectors
{
    /// <summary>
    /// What a collector holds: the products of the last scan and its summary.
    /// </summary>
    public interface IProductCollector
    {
        LastScanInfo ScanInfo { get; }

        IEnumerable<Product> Products { get; }
    }

    /// <summary>
    /// Hands out the product collectors by type.
    /// </summary>
    public static class ProductCollectorFactory
    {
        /// <summary>
        /// The context is not used by the storage collector, which is one for the whole process.
        /// </summary>
        public static IProductCollector GetCollector(object context, EProductCollectorTypes type)
        {
            switch (type)
            {
                case EProductCollectorTypes.StorageV1ProductCollector:
                    return StorageV1ProductCollector.Instance;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }
    }

    /// <summary>
    /// Keeps the result of the last scan for the process; a LastScanTime of DateTime.MinValue means
    /// no scan has finished yet.
    /// </summary>
    public class StorageV1ProductCollector : IProductCollector
    {
        internal static readonly StorageV1ProductCollector Instance = new StorageV1ProductCollector();

        private StorageV1ProductCollector()
        {
        }

        public LastScanInfo ScanInfo { get; private set; } = new LastScanInfo { LastScanTime = DateTime.MinValue };

        public IEnumerable<Product> Products { get; private set; } = new List<Product>();

        internal void Store(List<Product> products, LastScanInfo scanInfo)
        {
            Products = products;
            ScanInfo = scanInfo;
        }
    }
}
