/*
 * Scan progress contract; it adds no members to Progress, only its own contract type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    [DataContract]
    public class ScanProgress : Progress
    {        
    }
}
