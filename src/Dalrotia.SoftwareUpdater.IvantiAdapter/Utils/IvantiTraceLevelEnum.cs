/*
 * Trace levels matching the System.Diagnostics.SourceLevels values as unsigned integers; the bits
 * of each level include those of every lower level.
 */
namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Utils
{
    public enum IvantiTraceLevelEnum : uint
    {
        Off = 0,
        Critical = 1,
        Error = 3,
        Warning = 7,
        Information = 15,
        Verbose = 31,
        ActivityTracing = 65280,
        All = uint.MaxValue
    }
}
