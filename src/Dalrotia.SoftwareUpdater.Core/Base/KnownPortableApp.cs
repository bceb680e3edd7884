/*
 * Data contract describing a portable application by its directory, executable, icon path, latest
 * version and a Guid string, all kept as plain strings. Each key matches its property name.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    [DataContract]
    public class KnownPortableApp
    {
        [DataMember]
        public string DirectoryName { get; set; }
        [DataMember]
        public string LatestVersion { get; set; }
        [DataMember]
        public string ExecutableName { get; set; }
        [DataMember]
        public string IconPath { get; set; }
        [DataMember]
        public string Guid { get; set; }


    }
}
