using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Microsoft.Win32;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.UpdateBridge
{
    /// <summary>
    /// Asks the update server whether a newer package exists for this licence. The server's
    /// address is the registry value UpdateServer under HKLM\Software\Dalrotia\SoftwareUpdater;
    /// with none set there is no update.
    /// </summary>
    public class UpdateBridge
    {
        public const string UpdateServerValueName = "UpdateServer";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The server's JSON-RPC style answer (result or error); null when there is no server or
        /// no answer.
        /// </summary>
        public UpdateBridgeResponse CheckForUpdate(SwuLicenseStatus licenseStatus)
        {
            string server;
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
            {
                server = key?.GetValue(UpdateServerValueName) as string;
            }

            if (string.IsNullOrWhiteSpace(server))
            {
                Logger.Info("No update server set");
                return null;
            }

            var query = "?method=checkForUpdate"
                        + "&version=" + Uri.EscapeDataString(ProductInfo.CurrentVersion)
                        + "&channel=" + Uri.EscapeDataString(Helper.GetDeployChannel())
                        + "&license=" + Uri.EscapeDataString((licenseStatus?.LicenseType ?? LicenseTypes.Free).ToString())
                        + "&app=" + Uri.EscapeDataString(licenseStatus?.AppId ?? string.Empty);
            try
            {
                using (var response = WebRequest.Create(server + query).GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    return Helper.DeserializeObject<UpdateBridgeResponse>(new StreamReader(stream).ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }
    }

    [DataContract]
    public class UpdateBridgeResponse
    {
        [DataMember(Name = "result")] public UpdateBridgeResult Result { get; set; }
        [DataMember(Name = "error")] public UpdateBridgeError Error { get; set; }
    }

    /// <summary>
    /// Where the package lies: its URL is Server + Filename.
    /// </summary>
    [DataContract]
    public class UpdateBridgeResult
    {
        [DataMember(Name = "server")] public string Server { get; set; }
        [DataMember(Name = "filename")] public string Filename { get; set; }
    }

    /// <summary>
    /// Code -32001: no update for this user.
    /// </summary>
    [DataContract]
    public class UpdateBridgeError
    {
        [DataMember(Name = "code")] public int Code { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }
}
