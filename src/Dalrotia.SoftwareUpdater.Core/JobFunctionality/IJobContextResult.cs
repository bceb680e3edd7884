/*
 * Adds completion to job state: a Completed event, Complete taking final progress plus an optional
 * result, and a settable Action<string>.
 */
using System;
using Dalrotia.SoftwareUpdater.Core.Interfaces;

namespace Dalrotia.SoftwareUpdater.Core.JobFunctionality
{
    public interface IJobContextResult : IJobContextState
    {
        event ResultEventHandler Completed;

        Action<string> StartExecuter { get; set; }

        void Complete(IJobProgress jobState, object result = null);
    }
}
