namespace Dalrotia.SoftwareUpdater.Core.Enums
{
    /// <summary>
    /// Kept as int in JobProgress.StateValue. Every end state is at or above Finished (JobObject.JobEnded);
    /// names used by other callers for the same state are aliases of one value.
    /// </summary>
    public enum EJobState
    {
        None = 0,
        Pending = 1,
        InProgress = 2,
        Start = InProgress,
        Downloading = 3,
        Downloaded = 4,
        Deploying = 5,
        DeployingFinished = 6,
        Finished = 7,
        Done = Finished,
        FinishedWithWarnings = 8,
        PartiallyFinishedWithErrors = 9,
        Canceled = 10,
        Cancelled = Canceled,
        Error = 11,
        ErrorOccurred = Error,
        Failed = Error
    }

    /// <summary>
    /// Job kinds; written as a 16-digit number in front of the object id by JobProgress.CreateJobId.
    /// </summary>
    public enum EJobType
    {
        Download,
        Install,
        DownloadAndInstall,
        Change,
        Modification,
        Repair,
        Deinstallation
    }

    /// <summary>
    /// Error ids a job reports in JobProgress.ErrorId.
    /// </summary>
    public enum EJobError
    {
        None = 0,
        UserNotAdmin = 1
    }
}
