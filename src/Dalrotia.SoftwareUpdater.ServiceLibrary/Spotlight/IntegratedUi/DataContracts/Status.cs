/*
 * Snapshot of what the service is doing, broadcast to client callbacks and returned by GetStatus.
 * The five factory methods build the shapes in use: scan and update, each in progress or finished,
 * plus idle. Each one fills only the progress or result field that matches and leaves the others
 * null. ToString gives a one-line form for logs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class Status
    {
        [DataMember]
        public Operation CurrentOperation { get; set; }

        /// <summary>
        /// Nullable because Idle leaves it unset, so no state is reported while no operation runs.
        /// </summary>
        [DataMember]
        public OperationState? OperationState { get; set; }

        [DataMember]
        public UpdateResult UpdateResult { get; set; }

        [DataMember]
        public ScanResult ScanResult { get; set; }

        [DataMember]
        public ScanProgress ScanProgress { get; set; }

        [DataMember]
        public UpdateProgress UpdateProgress { get; set; }

        public static Status Scanning(ScanProgress progress)
        {
            return new Status
                   {
                       CurrentOperation = Operation.Scanning,
                       OperationState = DataContracts.OperationState.InProgress,
                       ScanProgress = progress
                   };
        }

        public static Status ScanFinished(ScanResult scanResult)
        {
            return new Status
                   {
                       CurrentOperation = Operation.Scanning,
                       OperationState = DataContracts.OperationState.Finished,
                       ScanResult = scanResult
                   };
        }

        public static Status Updating(UpdateProgress progress)
        {
            return new Status
                   {
                       CurrentOperation = Operation.Updating,
                       OperationState = DataContracts.OperationState.InProgress,
                       UpdateProgress = progress
                   };
        }

        public static Status UpdateFinished(UpdateResult updateResult)
        {
            return new Status
                   {
                       CurrentOperation = Operation.Updating,
                       OperationState = DataContracts.OperationState.Finished,
                       UpdateResult = updateResult
                   };
        }

        /// <summary>
        /// Only CurrentOperation is set; OperationState and every progress and result field stay
        /// null.
        /// </summary>
        public static Status Idle()
        {
            return new Status
                   {
                       CurrentOperation = Operation.None
                   };
        }

        public override string ToString()
        {
            // Prints the scan progress value, or a marker saying whether ScanProgress or its Value
            // is null; a missing product count or update id prints empty. For example, a finished
            // scan with 3 products gives "Status(Scanning, Finished, ScanProgress is null, 3, )".
            return string.Format("Status({0}, {1}, {2}, {3}, {4})", 
                CurrentOperation, this.OperationState, this.ScanProgress != null ? ( this.ScanProgress?.Value != null ? this.ScanProgress?.Value.ToString() : "ScanProgress?.Value is null" ) : "ScanProgress is null", this.ScanResult?.FoundProducts?.Count, this.UpdateResult?.Product?.Id);
        }
    }
}
