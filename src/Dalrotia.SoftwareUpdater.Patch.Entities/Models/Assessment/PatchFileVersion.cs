/*
 * Holds a four-part version read from the XML elements major, minor, revision and build, and turns
 * it into text. ToString prints all four parts, while ToUiFormattedString drops trailing zero
 * parts for display.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment
{
    [Serializable]
    public class PatchFileVersion
    {
        [XmlElement("major")]
        public int Major { get; set; }

        [XmlElement("minor")]
        public int Minor { get; set; }

        [XmlElement("revision")]
        public int Revision { get; set; }

        [XmlElement("build")]
        public int Build { get; set; }

        public override string ToString()
        {
            return String.Format("{0:d}.{1:d}.{2:d}.{3:d}", this.Major, this.Minor, this.Build, this.Revision);
        }

        public string ToUiFormattedString()
        {
            if (this.Build != 0)
            {
                if (this.Revision != 0)
                {
                    return String.Format("{0:d}.{1:d}.{2:d}.{3:d}", this.Major, this.Minor, this.Build, this.Revision);
                }
                else
                {
                    return String.Format("{0:d}.{1:d}.{2:d}", this.Major, this.Minor, this.Build);
                }
            }
            else
            {
                // A zero Build is still printed when Revision is set, so the revision stays
                // fourth: 1.2.0.5.
                if (this.Revision != 0)
                {
                    return String.Format("{0:d}.{1:d}.{2:d}.{3:d}", this.Major, this.Minor, this.Build, this.Revision);
                }
                else
                {
                    return String.Format("{0:d}.{1:d}", this.Major, this.Minor);
                }
            }
        }
    }
}
