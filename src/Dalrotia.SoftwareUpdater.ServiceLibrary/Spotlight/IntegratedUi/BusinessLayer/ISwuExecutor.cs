/*
 * Abstraction over the software update engine. It lists installed products and starts scan jobs
 * and download-and-install jobs, which report progress through a JobStateChanged callback and
 * accept a timeout in seconds. It also exposes the inspector and whether the last update required
 * a reboot. An event fires with the new time whenever the last update attempt timestamp changes.
 */
using System;
using System.Collections.Generic;

using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Licensing;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public interface ISwuExecutor
    {
        event EventHandler<DateTimeOffset> LastUpdateAttemptTimeStampChanged;

        IEnumerable<Product> ListOfInstalledApplications(EApplicationTypes applicationTypes, bool fromService);

        /// <summary>
        /// newId and fromSpotlight are optional, so callers that leave them out pass an empty
        /// string and false.
        /// </summary>
        string ScanListOfApplicationsAsync(
            string id, JobStateChanged progressCallback, bool fromService, int timeoutInSecond, SwuLicenseStatus licStatus, string newId = "", bool fromSpotlight = false);

        bool StartJob(string jobId);

        string DownloadProductAndInstallAsync(
            string id, JobStateChanged progressCallback, Product product, string destinationPath, bool silent, bool fromService, int timeoutInSecond, bool fromSpotlight = false);

        Dalrotia.SoftwareUpdater.Inspector.Inspector Inspector
        {
            get;
        }

        bool LastUpdateRebootRequired
        {
            get;
        }
    }
}
