/*
 * Counts outdated and updated product entries in a diary file, using DiaryReader to load the
 * entries and tallying them by entry type.
 */
using System.Linq;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;

namespace Dalrotia.SoftwareUpdater.DiaryStats
{
    public class DiarySummary
    {
        /// <summary>
        /// Counts are ready right after construction. A missing or unreadable file gives zero for
        /// both.
        /// </summary>
        public DiarySummary(string diaryFile = null)
        {
            Load(diaryFile);
        }

        public int TotalOutdatedAppDetections { get; private set; }
        public int TotalUpdatedAppDetections { get; private set; }

        /// <summary>
        /// Calling Load again rereads the file and replaces both totals.
        /// </summary>
        public void Load(string diaryFile = null)
        {
            var reader = new DiaryReader();
            var entries = reader.LoadDiaryEntries(diaryFile);

            TotalOutdatedAppDetections = entries.Count(e => e.EntryType == DiaryEntryType.ProductOutdated);
            TotalUpdatedAppDetections = entries.Count(e => e.EntryType == DiaryEntryType.ProductUpdated);
        }
    }
}
