/*
 * Gathers product scan results together with an error text, and derives success from that text.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;
using System;
using System.Collections.Generic;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.DalrotiaCustomModels
{
    public class MissingPatchesResult
    {
        public MissingPatchesResult()
        {
            // Products starts as an empty list and can't be replaced from outside, so callers add
            // to it.
            Products = new List<ProductScanResult>();
        }

        public List<ProductScanResult> Products { get; private set; }

        public bool Success
        {
            get
            {
                // A null or empty Error counts as success; any text, even whitespace, means
                // failure.
                return String.IsNullOrEmpty(this.Error);
            }
        }

        public String Error { get; set; }
    }
}
