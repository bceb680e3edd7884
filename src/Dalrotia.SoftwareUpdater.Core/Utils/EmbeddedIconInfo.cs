/*
 * Pairs a file name with an icon index as two mutable public fields.
 */
namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public struct EmbeddedIconInfo
    {
        public string FileName;
        public int IconIndex;
    }
}
