// Stand-in for the patch SDK's catalog reader (ST.Engines.Metadata): the catalog's records; see MetadataExporter.cs.
using System;
using System.Collections.Generic;

namespace ST.Engines.Metadata
{
    /// <summary>Patch type values of PatchDetail93.PatchType and the scan filters.</summary>
    public static class PatchType
    {
        public const int Security = 1;
        public const int NonSecurityHotfix = 2;
        public const int LocalPatch = 3;
    }

    public class MetadataException : Exception
    {
        public MetadataException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class CatalogReleaseDetail
    {
        public Version CatalogVersion { get; set; }

        public DateTime DateTimeBuilt { get; set; }
    }

    public class ProductDetail
    {
        public string ProductName { get; set; }

        public uint ProductId { get; set; }

        /// <summary>The id of the product's version.</summary>
        public uint ParentId { get; set; }

        public DateTime CreatedDate { get; set; }

        public Uri LifecycleUrl { get; set; }

        public IReadOnlyList<string> Architectures { get; set; }

        public IReadOnlyList<ServicePackLevel> ServicePackLevels { get; set; }

        internal DateTime UpdatedDate { get; set; }

        /// <summary>The start of the DisplayName of the product's uninstall entries.</summary>
        internal string SearchCriteria { get; set; }

        internal int CategoryId { get; set; }
    }

    public class ServicePackLevel
    {
        public string ServicePackName { get; set; }

        public Guid ServicePackUid { get; set; }

        public int ServicePackOrdinal { get; set; }

        public DateTime? EndOfLifeDate { get; set; }

        public DateTime? CreatedDate { get; set; }

        public DateTime? UpdatedDate { get; set; }
    }

    /// <summary>A version of a product family; its parent is the family.</summary>
    public class VersionDetail
    {
        public uint ParentId { get; set; }
    }

    /// <summary>A product family; its parent is the vendor.</summary>
    public class FamilyDetail
    {
        public uint ParentId { get; set; }
    }

    public class VendorDetail
    {
    }
}
