/*
 * Loads diary entries from a diary file as typed objects. LoadDiaryEntries gets the file's lines
 * from ReadDiaryFile, which uses the default path when none is given and passes the lines through
 * SecurityFilterEntries. PrepareDiaryMessages then deserializes each line into a DiaryEntry. A
 * missing file, a read error or a line that fails to deserialize gives fewer or no entries rather
 * than an exception, because errors are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.ServiceMessageInspector;
using NLog;

namespace Dalrotia.SoftwareUpdater.DiaryStats
{
    public class DiaryReader
    {
        #region Variables

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion Variables


        #region Methods

        /// <summary>
        /// A null path means the default diary file. The result is empty, never null, when the file
        /// is missing, unreadable or rejected by the filter.
        /// </summary>
        public List<DiaryEntry> LoadDiaryEntries(string diaryFilePath = null)
        {
            string[] rawDiaryEntries = ReadDiaryFile(diaryFilePath);
            return PrepareDiaryMessages(rawDiaryEntries);
        }

        internal string[] ReadDiaryFile(string diaryFilePath)
        {
            var diaryFilePathToUse = diaryFilePath ?? DiaryWriter.GetDefaultDiaryFilePath();
            // Because this starts as an empty array, an exception from ReadAllLines still leads to
            // an empty result.
            var returnEntries = new string[0];

            try
            {
                // A missing file is treated as a normal empty diary rather than an error, so
                // nothing is logged.
                if (!File.Exists(diaryFilePathToUse))
                {
                    returnEntries = new string[0];
                }
                else
                {
                    returnEntries = File.ReadAllLines(diaryFilePathToUse);
                    // The filter may delete the file and return an empty array if any line holds
                    // both angle brackets.
                    returnEntries = SecurityFilterEntries(returnEntries, diaryFilePathToUse);
                }

            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return returnEntries;
        }

        internal List<DiaryEntry> PrepareDiaryMessages(string[] rawDiaryEntries)
        {
            var diaryEntries = new List<DiaryEntry>();

            // The try is inside the loop so a malformed line is logged and skipped while the rest
            // still load. For example, three lines with an unparseable middle line give two
            // entries.
            foreach (var diaryEntry in rawDiaryEntries)
            {
                try
                {
                    var diaryRaw = Helper.DeserializeObject<DiaryEntryRaw>(diaryEntry);
                    // A null result is skipped silently, without logging.
                    if (diaryRaw == null)
                    {
                        continue;
                    }

                    var entry = new DiaryEntry(diaryRaw);
                    diaryEntries.Add(entry);
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }

            return diaryEntries;
        }

        /// <summary>
        /// Security filter for the contents of the entries.
        /// </summary>
        /// <param name="rawDiaryEntries">Data to check</param>
        /// <param name="diaryFilePathToUse">Path of the file that's being checked</param>
        /// <returns>All the lines that passed the check</returns>
        internal string[] SecurityFilterEntries(string[] rawDiaryEntries, string diaryFilePathToUse)
        {
            // security filter for entries
            for (var i = 0; i < rawDiaryEntries.Length; i++)
            {
                // A line trips the filter when it holds both characters anywhere, in any order. So
                // "a>b<c" matches, as well as markup-like text.
                if (rawDiaryEntries[i].Contains("<") && rawDiaryEntries[i].Contains(">"))
                {
                    // file may not be accessible .. we really want to delete if possible
                    try
                    {
                        // A failed delete, such as missing access rights, still returns nothing.
                        File.Delete(diaryFilePathToUse);
                    }
                    catch (Exception)
                    {

                    }
                    // A single matching line discards every entry, not just that line. The empty
                    // result is returned whether or not the delete succeeded.
                    return new string[0];
                }
            }
            return rawDiaryEntries;
        }
        #endregion Methods
    }
}
