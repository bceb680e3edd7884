/*
 * Trace levels in which each level's value also carries the bits of every more severe level.
 */
namespace Dalrotia.SoftwareUpdater.Patch.Entities.Enums
{
    /// <summary>
    /// OPSWAT.Engines.PatchTraceLevelEnum
    /// </summary>
    public enum PatchTraceLevelEnum : uint
    {
        Off = 0,
        Critical = 0x1,
        Error = 0x2 | Critical,
        Warning = 0x4 | Error,
        Information = 0x8 | Warning,
        /// <summary>
        /// The bits accumulate, so Information is 0x0F and Verbose is 0x1F, while ActivityTracing
        /// uses separate higher bits.
        /// </summary>
        Verbose = 0x10 | Information,
        ActivityTracing = 0xff00,
        All = 0xffffffff,
    }
}
