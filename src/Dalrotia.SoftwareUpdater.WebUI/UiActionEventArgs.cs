/*
 * Carries one UI action from job code to the views: the action kind plus optional job arguments,
 * product and controller, and whether the work was delegated to the service.
 */
using Dalrotia.SoftwareUpdater.Core;
using System;
using Dalrotia.SoftwareUpdater.WebUI.ScriptApis;
using Dalrotia.SoftwareUpdater.Core.Contracts;
using Dalrotia.SoftwareUpdater.Core.Products;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    public class UiActionEventArgs : EventArgs
    {
        public UiActionEventArgs(Core.Enums.EuiActionName action,
                                EventArgs args = null,
                                Product product = null,
                                IApplicationController applicationController = null,
                                bool useService = false)
        {
            Action = action;
            Arguments = args;
            Product = product;
            ApplicationController = applicationController;
            ScanOverService = useService;
        }

        public Core.Enums.EuiActionName Action { get; set; }

        public EventArgs Arguments { get; set; }

        public Product Product { get; set; }

        public IApplicationController ApplicationController { get; set; }

        /// <summary>
        /// Set only through the constructor's useService argument; InstallProductAsync passes its
        /// delegateToService flag here.
        /// </summary>
        public bool ScanOverService
        {
            get;
            private set;
        }


    }
}
