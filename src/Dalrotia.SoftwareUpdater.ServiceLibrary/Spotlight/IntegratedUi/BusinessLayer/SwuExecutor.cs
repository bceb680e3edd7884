/*
 * Adapts an Executer to the ISwuExecutor interface by forwarding each call and property to the
 * wrapped instance. The constructor is private, so instances come only from the internal Wrap
 * method. The constructor subscribes to the wrapped executor's timestamp event and raises it again
 * from this class with the original sender, which lets the business layer subscribe through the
 * interface.
 */
using Dalrotia.SoftwareUpdater.BusinessLayerExecuter;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Products;
using System;
using System.Collections.Generic;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Licensing;


namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public class SwuExecutor : ISwuExecutor
    {
        private readonly Executer executor;

        private SwuExecutor(Executer executor)
        {
            this.executor = executor;
            // Nothing in this class removes this subscription, so it lasts as long as the wrapped
            // Executer keeps the handler.
            this.executor.LastUpdateAttemptTimeStampChanged += OnLastUpdateAttemptTimeStampChanged;
        }

        internal static ISwuExecutor Wrap(Executer executor)
        {
            return new SwuExecutor(executor);
        }

        public event EventHandler<DateTimeOffset> LastUpdateAttemptTimeStampChanged;

        public IEnumerable<Product> ListOfInstalledApplications(EApplicationTypes applicationTypes, bool fromService)
        {
            return executor.ListOfInstalledApplications(applicationTypes, fromService);
        }

        public string ScanListOfApplicationsAsync(string id, JobStateChanged progressCallback, bool fromService,
            int timeoutInSecond, SwuLicenseStatus licStatus, string newId = "",
            bool fromSpotlight = false)
        {
            return executor.ScanListOfApplicationsAsync(id, progressCallback, fromService, timeoutInSecond, licStatus,
                newId, fromSpotlight);
        }

        public bool StartJob(string jobId)
        {
            return executor.StartJob(jobId);
        }


        public string DownloadProductAndInstallAsync(string id, JobStateChanged progressCallback, Product product,
            string destinationPath, bool silent, bool fromService, int timeoutInSecond, bool fromSpotlight = false)
        {
            return executor.DownloadProductAndInstallAsync(id, progressCallback, product, destinationPath, silent,
                fromService, timeoutInSecond, fromSpotlight);
        }

        public Inspector.Inspector Inspector => executor.Inspector;

        /// <summary>
        /// Exposes the Executer's lastUpdateRebootRequired field, which the business layer reads
        /// once an update job reaches a terminal state.
        /// </summary>
        public bool LastUpdateRebootRequired => executor.lastUpdateRebootRequired;

        private void OnLastUpdateAttemptTimeStampChanged(object sender, DateTimeOffset timeStamp)
        {
            // Uses a null-conditional invoke, so a timestamp change with no subscribers is
            // ignored.
            LastUpdateAttemptTimeStampChanged?.Invoke(sender, timeStamp);
        }
    }
}
