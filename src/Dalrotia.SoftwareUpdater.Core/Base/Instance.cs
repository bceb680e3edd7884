using System;
using System.ServiceModel.Description;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Utils;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    /// <summary>
    /// Makes the clients of the service's main pipe.
    /// </summary>
    public static class Instance
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A client whose callbacks go to client; null when none can be made.
        /// </summary>
        public static ServiceWrapper CreateServiceWrapper(object client, IEndpointBehavior behavior)
        {
            try
            {
                return new ServiceWrapper(client, behavior);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// The wrapper's channel, opened anew when it has faulted or closed.
        /// </summary>
        public static ISoftwareUpdaterWithCallBack GetSafeServiceInstance(ServiceWrapper service)
        {
            return service?.Service;
        }
    }
}
