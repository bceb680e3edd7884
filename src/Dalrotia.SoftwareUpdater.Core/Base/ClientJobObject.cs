using System;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    /// <summary>
    /// The service-side callback of a job's progress.
    /// </summary>
    public delegate void JobStateChanged(IJobProgress progress);

    /// <summary>
    /// A job's progress as sent to a client.
    /// </summary>
    [DataContract]
    public class ClientJobProgress : JobProgress
    {
        public ClientJobProgress(IJobProgress progress) : base(progress?.Id)
        {
            Helper.CopySameProperties(progress, this);
        }
    }

    /// <summary>
    /// A JobObject as sent to a client: its progress plus name, kind and times.
    /// </summary>
    [DataContract]
    public class ClientJobObject : ClientJobProgress
    {
        public ClientJobObject(JobObject job) : base(job)
        {
            JobTypeValue = (int)job.JobType;
        }

        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int JobTypeValue { get; set; }
        [DataMember] public DateTime? Begin { get; set; }
        [DataMember] public DateTime? End { get; set; }
    }
}
