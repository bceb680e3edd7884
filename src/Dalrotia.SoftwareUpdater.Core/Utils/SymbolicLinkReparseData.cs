/*
 * Mirrors the Windows symbolic-link reparse buffer: a 20-byte header of tag, lengths and flags,
 * then a fixed 131068-byte PathBuffer (65534 * 2). The substitute-name and print-name offsets and
 * lengths are byte counts into that buffer.
 */
using System.Runtime.InteropServices;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    internal struct SymbolicLinkReparseData
    {
        private const int maxUnicodePathLength = 65534;

        public uint ReparseTag;
        public ushort ReparseDataLength;
        public ushort Reserved;
        public ushort SubstituteNameOffset;
        public ushort SubstituteNameLength;
        public ushort PrintNameOffset;
        public ushort PrintNameLength;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = maxUnicodePathLength * 2)]
        public byte[] PathBuffer;
    }
}
