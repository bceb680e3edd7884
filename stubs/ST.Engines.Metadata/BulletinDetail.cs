// Stand-in for the patch SDK's catalog reader (ST.Engines.Metadata), which can't be had:
// a small working replacement over its own plain catalog format (see MetadataExporter.cs).
using System;
using System.Collections.Generic;

namespace ST.Engines.Metadata
{
    /// <summary>A security bulletin of the catalog and the patches it names.</summary>
    public class BulletinDetail
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Summary { get; set; }

        public Uri BulletinPage { get; set; }

        public DateTime DatePosted { get; set; }

        public DateTime? DateRevised { get; set; }

        public IReadOnlyList<Guid> Patches { get; set; } = new List<Guid>();
    }
}
