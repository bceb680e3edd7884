/*
 * Byte-sized patch severities; members after SeverityLevelNone count up from 0, so Critical is 1
 * and All is 5.
 */
using System;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Enums
{
    /// <summary>
    /// OPSWAT.Engines.Metadata.SeverityLevelEnum
    /// </summary>
    [Serializable]
    public enum SeverityLevelEnum : byte
    {
        SeverityLevelNone = 0,
        Critical,
        Important,
        Moderate,
        Low,
        All
    }
}
