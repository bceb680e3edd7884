using System;

namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    /// <summary>
    /// A job's progress as every side reads it; JobProgress is its wire form.
    /// </summary>
    public interface IJobProgress
    {
        string Id { get; }
        int CurrentJobTypeValue { get; set; }
        int StateValue { get; set; }
        long CurrentCount { get; set; }
        int ProgressPercentage { get; set; }
        int ErrorId { get; set; }
        string ErrorMessage { get; set; }
        string ObjectId { get; set; }

        bool SuccessfullEnd();
    }

    /// <summary>
    /// A job kept by the executer, with its serialized result.
    /// </summary>
    public interface IJobObject : IJobProgress
    {
        string SerializedResult { get; set; }
        Type ResultType { get; set; }
    }

    /// <summary>
    /// A job that also holds its result as an object.
    /// </summary>
    public interface IJobObjectResult<out T> : IJobObject
    {
        T Result { get; }
    }
}
