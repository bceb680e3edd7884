/*
 * Marked for data-contract serialization; by declaration order Server is 0 and Desktop is 1.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    [DataContract]
    public enum OsType
    {
        Server,
        Desktop
    }
}
