/*
 * Single-instance WCF service that lets UI clients start scans and updates and follow them through
 * callbacks. Every public call registers the caller's callback channel, so a client that has
 * called once receives later broadcasts. A compare-and-swap state machine allows one operation at
 * a time, and a start call returns false while another runs. Work runs on a task and pushes Status
 * snapshots through UpdateStatus. Its continuation sends the finished result, then Idle, then
 * frees the state machine. Timestamp changes from the business layer are relayed to clients on a
 * thread-pool task.
 */
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.Wcf
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class SpotlightIntegratedSwuService : ISpotlightIntegratedSwuService
    {
        private readonly ISoftwareUpdaterBusinessLayer businessLayer;

        /// <summary>
        /// Registered client callbacks, shared by all calls because the service is a single
        /// instance.
        /// </summary>
        private readonly CallbackServices callbackServices = new CallbackServices();

        /// <summary>
        /// Starts at None and records which operation currently owns the service.
        /// </summary>
        private readonly StateMachine stateMachine = new StateMachine(Operation.None);

        private readonly ITaskRunner taskRunner;

        private readonly GetCurrentContextCallbackService getCurrentContextCallbackService;

        /// <summary>
        /// Last status broadcast, handed to clients that poll with GetStatus; it starts as Idle.
        /// </summary>
        private Status currentStatus = Status.Idle();

        public delegate ISpotlightIntegratedSwuCallbackService GetCurrentContextCallbackService();

        /// <summary>
        /// The callback is read from the current WCF operation context, so the delegate is only
        /// usable inside a service operation.
        /// </summary>
        public SpotlightIntegratedSwuService()
            : this(
                new SoftwareUpdaterBusinessLayer(SwuExecutor.Wrap(BusinessLayerExecuter.Executer.Instance)),
                () => OperationContext.Current.GetCallbackChannel<ISpotlightIntegratedSwuCallbackService>(),
                new TaskRunner())
        {
        }

        /// <summary>
        /// Lets the business layer, callback source and task runner be supplied separately, for
        /// example without a live WCF context.
        /// </summary>
        internal SpotlightIntegratedSwuService(
            ISoftwareUpdaterBusinessLayer businessLayer,
            GetCurrentContextCallbackService getCurrentContextCallbackService,
            ITaskRunner taskRunner)
        {
            this.businessLayer = businessLayer;
            this.businessLayer.LastUpdateAttemptTimeStampChanged += OnLastUpdateAttemptTimeStampChanged;
            this.getCurrentContextCallbackService = getCurrentContextCallbackService;
            this.taskRunner = taskRunner;
        }

        private async void OnLastUpdateAttemptTimeStampChanged(object sender, DateTimeOffset timeStamp)
        {
            // The broadcast runs as a thread-pool task, and the raising code gets control back at
            // the await instead of waiting for client callbacks.
            await taskRunner.RunOnThreadPoolThread(() => UpdateLastUpdateAttemptTimeStamp(timeStamp));
        }

        public bool InitiateScan()
        {
            // Registration happens before the state check, so a caller is subscribed even when its
            // start request is refused.
            callbackServices.AddIfNotExist(getCurrentContextCallbackService());

            // Fails when a scan or an update already holds the state machine; the caller gets
            // false and nothing is started.
            if (!stateMachine.TrySetState(Operation.Scanning))
            {
                return false;
            }

            // The scan runs as a task, and InitiateScan returns true without waiting for it.
            Task.Factory.StartNew(
                () =>
                {
                    // This first status has no Value, so it is sent before the scan reports any
                    // figure.
                    UpdateStatus(Status.Scanning(new ScanProgress()));

                    // Each reported integer becomes a Scanning status broadcast at once on the
                    // reporting thread; for example, a report of 40 sends ScanProgress.Value 40.
                    var progress = new SynchronousProgress<int>(
                        newProgress => UpdateStatus(Status.Scanning(new ScanProgress { Value = newProgress })));

                    return businessLayer.Scan(progress);
                },
                CancellationToken.None,
                TaskCreationOptions.None,
                TaskScheduler.Current)
            .ContinueWith(task =>
                {
                    // A scan that threw is sent as a failed result, so the steps below still run.
                    UpdateStatus(Status.ScanFinished(task.IsFaulted
                        ? new ScanResult { StateCode = ResultStateCode.Failed, Error = new ErrorInfo { Message = task.Exception.GetBaseException().Message } }
                        : task.Result));
                    // Idle follows the finished status, so clients see the result first and then
                    // the return to no operation.
                    UpdateStatus(Status.Idle());
                    // The state is released last, so new start requests are refused until both
                    // final statuses have been broadcast.
                    stateMachine.TrySetState(Operation.None);
                });

            return true;
        }

        public bool InitiateUpdate(ProductIdentifier product)
        {
            // As with scans, registration comes first, and a running scan or update makes this
            // return false.
            callbackServices.AddIfNotExist(getCurrentContextCallbackService());

            if (!stateMachine.TrySetState(Operation.Updating))
            {
                return false;
            }

            Task.Factory.StartNew(
                () =>
                {
                    // Only the product is set, so no numeric progress is reported during an
                    // update.
                    UpdateStatus(Status.Updating(new UpdateProgress { Product = product }));
                    return businessLayer.Update(product);
                },
                CancellationToken.None,
                TaskCreationOptions.None,
                TaskScheduler.Current)
            .ContinueWith(task =>
                {
                    // As with scan, an update that threw is sent as a failed result.
                    UpdateStatus(Status.UpdateFinished(task.IsFaulted
                        ? new UpdateResult { Product = product, StateCode = ResultStateCode.Failed, Error = new ErrorInfo { Message = task.Exception.GetBaseException().Message } }
                        : task.Result));
                    UpdateStatus(Status.Idle());
                    // Same order as the scan: finished result, then Idle, then the state is
                    // released.
                    stateMachine.TrySetState(Operation.None);
                });

            return true;
        }

        public ScanResult GetLastScanResult()
        {
            // Read calls also register the caller's callback, so a client that only polls is
            // subscribed too.
            callbackServices.AddIfNotExist(getCurrentContextCallbackService());
            return businessLayer.GetLastScanResults();
        }

        public Status GetStatus()
        {
            callbackServices.AddIfNotExist(getCurrentContextCallbackService());
            // Returns the last broadcast snapshot, not a fresh query of the business layer.
            return currentStatus;
        }

        public DateTimeOffset? GetLastUpdateAttemptTimeStamp()
        {
            callbackServices.AddIfNotExist(getCurrentContextCallbackService());
            return businessLayer.GetLastUpdateAttemptTimeStamp();
        }

        private void UpdateStatus(Status newStatus)
        {
            // Stored before broadcasting, so a GetStatus call made during the broadcast already
            // sees the new status.
            currentStatus = newStatus;
            callbackServices.BroadcastStatus(newStatus);
        }

        private void UpdateLastUpdateAttemptTimeStamp(DateTimeOffset timeStamp)
        {
            callbackServices.BroadcastLastUpdateAttemptTimeStamp(timeStamp);
        }

        private class CallbackServices
        {
            /// <summary>
            /// Membership is decided by List.Contains, which uses the callback object's Equals.
            /// </summary>
            private readonly List<ISpotlightIntegratedSwuCallbackService> callbackServices = new List<ISpotlightIntegratedSwuCallbackService>();

            private readonly object callbackServicesLockObject = new object();

            /// <summary>
            /// Adding the same channel twice has no effect.
            /// </summary>
            public void AddIfNotExist(ISpotlightIntegratedSwuCallbackService callbackService)
            {
                lock (callbackServicesLockObject)
                {
                    if (!callbackServices.Contains(callbackService))
                    {
                        callbackServices.Add(callbackService);
                    }
                }
            }

            public void BroadcastStatus(Status newStatus)
            {
                Broadcast(service => service.OnStatusChanged(newStatus));
            }

            public void BroadcastLastUpdateAttemptTimeStamp(DateTimeOffset timeStamp)
            {
                Broadcast(service => service.OnLastUpdateAttemptTimeStampChanged(timeStamp));
            }

            private void Broadcast(Action<ISpotlightIntegratedSwuCallbackService> action)
            {
                List<ISpotlightIntegratedSwuCallbackService> currentCallbackServices;

                lock (callbackServicesLockObject)
                {
                    // A copy is taken under the lock and the callbacks run outside it, so
                    // registrations and removals are not blocked while a slow client is called.
                    currentCallbackServices = callbackServices.ToList();
                }

                foreach (var currentCallbackService in currentCallbackServices)
                {
                    try
                    {
                        action(currentCallbackService);
                    }
                    catch
                    {
                        // A callback that throws, such as a closed channel, is removed from the
                        // list and its exception is swallowed; the broadcast continues with the
                        // next client.
                        lock (callbackServicesLockObject)
                        {
                            callbackServices.Remove(currentCallbackService);
                        }
                    }
                }
            }
        }

        private class StateMachine
        {
            /// <summary>
            /// Stored as an int so Interlocked can swap the enum value atomically.
            /// </summary>
            private int currentOperation;

            public StateMachine(Operation initialState)
            {
                currentOperation = (int)initialState;
            }

            public bool TrySetState(Operation newOperation)
            {
                // Returning to None always succeeds, whatever operation was running.
                if (newOperation == Operation.None)
                {
                    Interlocked.Exchange(ref currentOperation, (int)newOperation);
                    return true;
                }

                // Any other target succeeds only from None, so Updating during a scan is refused,
                // and so is Scanning during a scan.
                return TrySetState(newOperation, Operation.None);
            }

            private bool TrySetState(Operation newOperation, Operation expectedOldState)
            {
                // CompareExchange writes the new value only when the current one equals the
                // expected value, and returns the old value; a match means this call took the
                // state.
                return Interlocked.CompareExchange(ref currentOperation, (int)newOperation, (int)expectedOldState) == (int)expectedOldState;
            }
        }

        private class TaskRunner : ITaskRunner
        {
            public Task RunOnThreadPoolThread(Action action)
            {
                // Task.Run queues the action on the thread pool.
                return Task.Run(action);
            }
        }

        /// <summary>
        /// Calls the handler directly on the thread that calls Report, without posting to a
        /// synchronization context as Progress&lt;T&gt; does.
        /// </summary>
        class SynchronousProgress<T> : IProgress<T>
        {
            private event Action<T> _onProgressChanged;

            public SynchronousProgress(Action<T> onProgressChanged)
            {
                _onProgressChanged = onProgressChanged;
            }

            public void Report(T value)
            {
                // With a null handler, Report does nothing.
                _onProgressChanged?.Invoke(value);
            }
        }
    }
}
