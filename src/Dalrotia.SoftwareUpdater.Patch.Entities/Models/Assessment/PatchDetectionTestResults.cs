/*
 * Records the file test behind a patch detection: the file path checked, action and error codes,
 * and the file version found next to the version needed.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment
{
    [Serializable]
    public class PatchDetectionTestResults
    {
        [XmlElement("filetestaction")]
        public int FileTestAction { get; set; }

        [XmlElement("patchfileerror")]
        public int PatchFileError { get; set; }

        [XmlElement("patchfilepath")]
        public string PatchFilePath { get; set; }

        [XmlElement("patchfileversionfound")]
        public PatchFileVersion PatchFileVersionFound { get; set; }

        [XmlElement("patchfileversionneeded")]
        public PatchFileVersion PatchFileVersionNeeded { get; set; }
    }
}
