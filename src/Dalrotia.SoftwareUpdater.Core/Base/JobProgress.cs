/*
 * Serializable progress record for a job. The DataMember properties carry id, state, counters and
 * error text, while BusyFlag, ObjectId and HasSuccessorJob stay out of the data contract.
 * CreateJobId puts the job type ahead of an object id, and ObjectId strips that prefix off again.
 */
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using System;
using System.Runtime.Serialization;
using System.Threading;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    [DataContract]
    public class JobProgress : IJobProgress
    {
        [DataMember] public string Id { get; protected set; }
        [DataMember] public string CustomText { get; set; }
        [DataMember] public bool FromService { get; set; }
        [DataMember] public int CurrentJobTypeValue { get; set; }
        [DataMember] public int StateValue { get; set; }
        [DataMember] public long TotalCount { get; set; }
        [DataMember] public long CurrentCount { get; set; }
        [DataMember] public int ProgressPercentage { get; set; }
        [DataMember] public int ErrorId { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public string ErrorExceptionType { get; set; }
        public Semaphore BusyFlag { get; set; }
        public string ObjectId
        {
            get
            {
                // CreateJobId's prefix is 16 digits plus a dash, 17 characters in all. Type 3 with
                // object "abc" gives "0000000000000003-abc", and Substring(17) returns "abc". Ids
                // of 17 characters or fewer come back whole.
                objectId = Id.Length > 17 ? Id.Substring(17) : Id;
                return objectId;
            }
            set { objectId = value; }
        }
        public bool HasSuccessorJob { get; set; }

        private string objectId;

        public JobProgress(string id)
        {
            // A null, empty or blank id is replaced by a new GUID string.
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
            StateValue = (int)EJobState.Pending;
        }

        public static string CreateJobId(EJobType jobType, string objectId)
        {
            return $"{((int)jobType).ToString("D16")}-{objectId}";
        }

        public bool SuccessfullEnd()
        {
            // Only Finished counts; an Error or Canceled end returns false.
            return StateValue == (int)EJobState.Finished;
        }

        protected void ResetJob()
        {
            StateValue = (int)EJobState.Pending;

            TotalCount = 0;
            CurrentCount = 0;
            ProgressPercentage = 0;

            ErrorMessage = null;
            ErrorExceptionType = null;
        }
    }
}
