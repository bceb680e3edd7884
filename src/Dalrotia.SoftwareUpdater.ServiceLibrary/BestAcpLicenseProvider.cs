/*
 * Bridges the updater to the launcher's licensing over the ACP message broker. Construction
 * creates the broker and the JSON license cache, connects a named-pipe adapter, builds the
 * BestLicenseProvider and starts a background fetch of the license and then the user profile.
 * _license and _userProfile are shared state: background tasks, the provider's update event and
 * the blocking GetLicense all write to them, and the public getters read them. GetUserLicence
 * waits up to three seconds for a fresh license, falls back to the cached or in-memory value, and
 * converts the result to SwuLicenseStatus.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Dalrotia.Acp;
using Dalrotia.Acp.Endpoints.NamedPipe;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Licensing;
using Dalrotia.SoftwareUpdater.Licensing.ResourceTypes;
using NLog;
using License = Dalrotia.SoftwareUpdater.Licensing.ResourceTypes.License;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    public class BestAcpLicenseProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string _prototype;
        private readonly string _licenseCacheFile;

        private BestLicenseProvider _licenseProvider;
        /// <summary>
        /// Static and public, so each construction replaces the broker that every instance sees
        /// through this field.
        /// </summary>
        public static IAcpMessageBroker _messageBroker;
        private INamedPipeAdapter _adapter = null;
        private JsonLicenseCache _licenseCache = null;
        /// <summary>
        /// Latest known license. The startup task, each GetLicenseAsync task (even one finishing
        /// after its wait timed out) and OnLicenseUpdated all write it, and OnLicenseUpdated may
        /// store null.
        /// </summary>
        private License _license = null;
        /// <summary>
        /// Upper bound in milliseconds on how long GetLicense blocks for a fresh license before
        /// falling back.
        /// </summary>
        private const int LicenseMaxWaitMs = 3000;
        /// <summary>
        /// Stays null until a profiles response carries a profile with a first or last name; after
        /// that it is never replaced.
        /// </summary>
        private ProfileInfoData _userProfile = null;

        /// <summary>
        /// Runs InitLicensing, so construction can block up to 5 seconds (10 ms when unsigned)
        /// waiting for the pipe connection.
        /// </summary>
        public BestAcpLicenseProvider(string prototype, string licenseCacheFile)
        {

            _prototype = prototype;
            _licenseCacheFile = licenseCacheFile;
            InitLicensing();
        }

        /// <summary>
        /// Dispatches a fresh profiles request and returns the field as it stands right after
        /// dispatching. A dispatch exception is logged, and the earlier value, possibly null, is
        /// returned.
        /// </summary>
        public ProfileInfoData GetProfileData()
        {
            try
            {
                RetrieveUserData();
            }
            catch (Exception e)
            {
                Logger.Error("GetProfileData -> RetrieveUserData Error: ", e);
            }
            return _userProfile;
        }

        /// <summary>
        /// A null license yields a default SwuLicenseStatus for "swu" rather than null, so callers
        /// always get an object.
        /// </summary>
        public SwuLicenseStatus GetUserLicence()
        {
            SwuLicenseStatus license = null;

            License lic = GetLicense();

            if (lic == null)
            {
                Logger.Warn("License is NULL. Creating Default license.");
                license = new SwuLicenseStatus("swu");
            }
            else
            {
                license = ConvertLicense(lic);
            }

            return license;
        }

        private License GetLicense()
        {
            // Read before the fresh request so it can be compared with the fresh result, or used
            // as the fallback on timeout.
            License last_known_license = _licenseProvider.GetLastKnownLicense();

            var licenseTask = GetLicenseAsync();
            // Wait while license is propagated
            if (licenseTask.Wait(LicenseMaxWaitMs))
            {
                // Any difference in these five fields counts as a change. For example, cached Key
                // "A" and fresh Key "B" differ, so the update handler runs with the fresh license
                // even if the provider raised no event.
                if (last_known_license?.Expired != _license?.Expired ||
                    last_known_license?.Key != _license?.Key ||
                    last_known_license?.ExpirationDate != _license?.ExpirationDate ||
                    last_known_license?.Type != _license?.Type ||
                    last_known_license?.Subscription != _license?.Subscription)
                {
                    // When either side is null nothing is raised, so a missing cache entry or a
                    // failed fetch does not trigger the handler from here.
                    if (_license != null && last_known_license != null)
                    {
                        Logger.Debug("GetLicense() returned newer license, compared to that stored in cache, calling OnLicenseUpdated() forcibly");
                        OnLicenseUpdated(this, new LicenseChangedEventArgs(_license));
                    }
                 }

                return _license;

            }
            else
            {
                Logger.Warn($"BestLicenseProvider.GetLicenseAsync() did not return within {LicenseMaxWaitMs} ms");
                // On timeout the background task keeps running and may set _license later; the
                // cache value is used only when nothing is in memory yet.
                if (_license == null)
                {
                    _license = last_known_license;
                    if (_license != null)
                    {
                        Logger.Warn("License from Cache issue.");
                        return _license;
                    }
                }
            }

            // Reached after a timeout when _license already held a value, or when both memory and
            // cache are null.
            Logger.Warn("License Fallback. License read from memory.");
            return _license;
        }

        /// <summary>
        /// The single expiration date feeds both ExpirationDate and SubscriptionExpirationDate.
        /// HasSubscription is true only for a positive Subscription, so 0 gives false.
        /// </summary>
        SwuLicenseStatus ConvertLicense( License license)
        {
            var commonLicenseExpirationDate = license.GetExpirationDateAsUtc();
            var commonLicenseType = ConvertLicenseType(license.Type);
            var swuLicenseStatus = new SwuLicenseStatus("swu")
            {
                ExpirationDate = commonLicenseExpirationDate,
                LicenseType = commonLicenseType,
                SubscriptionExpirationDate = commonLicenseExpirationDate,
                HasSubscription = license.Subscription > 0
            };
            return swuLicenseStatus;
        }

        private LicenseTypes ConvertLicenseType(LicenseType licenseType)
        {
            switch (licenseType)
            {
                case LicenseType.Basic:
                    return LicenseTypes.Basic;
                case LicenseType.Trial:
                    return LicenseTypes.Trial;
                case LicenseType.Upgrade:
                    return LicenseTypes.Upgrade;
                // Any type other than the three named ones is reported as Basic.
                default:
                    return LicenseTypes.Basic;
            }
        }

        private Task GetLicenseAsync()
        {
            // Provider exceptions are logged and swallowed, leaving _license unchanged, so the
            // caller's Wait still completes and compares against the old value.
            return Task.Run(async () =>
            {
                try
                {
                    _license = await _licenseProvider.GetLicenseAsync();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Success only means a signing certificate could be extracted from the entry assembly's
        /// file. Any exception, including one from a null entry assembly, returns false.
        /// </summary>
        private bool CheckIfSigned()
        {
            try
            {
                var executingFilename = System.Reflection.Assembly.GetEntryAssembly().Location;
                X509Certificate cert = X509Certificate.CreateFromSignedFile(executingFilename);
                X509Certificate2 x509Cert2 = new X509Certificate2(cert);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("No digital signature found: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The broker must exist before the pipe adapter and the provider use it. The update
        /// handler is attached before the startup fetch begins, so the handler is in place for any
        /// change that fetch raises.
        /// </summary>
        private void InitLicensing()
        {
            int connectToLauncherTimeoutMs = 5000;

            // This exe must be signed; otherwise communication with Launcher Process is blocked by security system
            if (!CheckIfSigned())
            {
                Logger.Error("Executing assembly is *** NOT  **** signed, will FAIL to connect to launcher, it may lead  to licensing issues! ");
                // Shortens only the blocking wait below to 10 ms; the connection task itself keeps
                // running in the background.
                connectToLauncherTimeoutMs = 10;
            }
            else
            {
                Logger.Debug("Executing process is signed");
            }

            _messageBroker = new AcpMessageBroker(_prototype);
            _licenseCache = new JsonLicenseCache(new FileInfo(_licenseCacheFile));
            var connectToLauncherTask = ConnectBrokerToLauncherPipeAsync();

            // A timeout only logs. The provider is still built, and the startup fetch waits for
            // the connection on its own.
            if (!connectToLauncherTask.Wait(connectToLauncherTimeoutMs))
            {
                Logger.Warn("Warining -- it takes  too long to connect to Launcher Pipe ! ");
            }

            _licenseProvider = new BestLicenseProvider(_prototype, _messageBroker, _licenseCache);
            _licenseProvider.OnLicenseUpdated += OnLicenseUpdated;


            // Get License at startup
            GetLincenceAtStartup(connectToLauncherTask);
        }
        /// <summary>
        /// Dispatches a GET for the launcher's "/profiles" collection. Its handler stores the first
        /// profile with a non-null first or last name and skips the rest.
        /// </summary>
        private void RetrieveUserData()
        {
            Action<CollectionResponse<ProfileInfoData>> handleResponse = (response) =>
            {
                try
                {
                    Logger.Info("BestLicenseProvider has requested User profile");

                    if (response.Payload.Data.Count != 1)
                    {
                        Logger.Warn($"BestLicenseProvider received ambigiuos data : {response.Payload.Data.Count} of profiles, we will take the one with non-empy user name");
                    }


                    foreach (var profile in response.Payload.Data)
                    {
                        // Once a profile is stored, every later response is ignored here.
                        if (_userProfile != null)
                            break;

                        if (profile.Attributes != null)
                        {
                            if (profile.Attributes.FirstName != null)
                            {
                                _userProfile = profile.Attributes;
                                Logger.Info($"BestLicenseProvider received User profile; updated, User  {_userProfile.FirstName + " " + _userProfile?.LastName}");
                                break;
                            }
                            else if (profile.Attributes.LastName != null)
                            {
                                _userProfile = profile.Attributes;
                                Logger.Info($"BestLicenseProvider received User profile; updated, User  {_userProfile.FirstName + " " + _userProfile?.LastName}");
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Hey, error during processing of user data!");
                    Logger.Error(ex.ToString());
                }
            };

            var responseHandler = new CollectionResponseHandler<ProfileInfoData>(handleResponse);
            var request = Dalrotia.Acp.Messages.Request.Create("GET", "launcher", "/profiles");
            _messageBroker.DispatchRequest(request, responseHandler);
        }
        private void GetLincenceAtStartup(Task connectToLauncherTask)
        {
            // Fire-and-forget: it waits without limit for the pipe connection, then fetches the
            // license, then requests the profile, logging any exception.
            Task.Run(async () =>
            {
                try
                {
                    connectToLauncherTask.Wait();

                    Logger.Info("Calling BestLicenseProvider.GetLicenseAsync() at Startup...");
                    var sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    _license = await _licenseProvider.GetLicenseAsync();
                    var msg = _license != null
                        ? $"BestLicenseProvider.GetLicenseAsync() at Startup returned after {sw.Elapsed.TotalSeconds} sec. License Expiration Date = {_license.ExpirationDate}"
                        : $"BestLicenseProvider.GetLicenseAsync at Startup returned after {sw.Elapsed.TotalSeconds} sec. License is NULL";
                    Logger.Info(msg);
                    sw.Stop();

                    RetrieveUserData();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            });
        }
        private void OnLicenseUpdated(object sender, LicenseChangedEventArgs args)
        {
            try
            {
                // Stored even when null, which clears the in-memory license that GetLicense relies
                // on.
                _license = args.License;

                if (_license != null)
                {

                    Logger.Info($"BestLicenseProvider.OnLicenseUpdated Event. License updated. Expiration Date = {_license.ExpirationDate}");

                    var trackerData = new System.Collections.Generic.Dictionary<string, object>
                    {
                    {"Activation triggered", string.Empty}, {"", ""}
                    };
                    // Not awaited; the tracking event is sent while the profile request is
                    // dispatched.
                    Tracker.Instance.SendEventAsync(EventType.Activation, trackerData);

                    RetrieveUserData();

                }
                else
                {
                    Logger.Info("BestLicenseProvider.OnLicenseUpdated Event. License is NULL");
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Creates and connects the adapter, then polls until its state leaves Connecting. The loop
        /// has no time limit of its own; only InitLicensing's wait is bounded.
        /// </summary>
        private Task ConnectBrokerToLauncherPipeAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    NamedPipeAdapterFactory pipeAdapterfactory = new NamedPipeAdapterFactory(_messageBroker);
                    _adapter = pipeAdapterfactory.Create();
                    _adapter.Connect("launcher", "Dalrotia.Launcher.AcpNamedPipe");
                    Logger.Info("Connecting to Launcher Pipe...");
                    int retryConnectionPauseMs = 100;
                    var connectionStateTimer = new System.Diagnostics.Stopwatch();
                    connectionStateTimer.Start();
                    // When connecting is not possible, adapter.ConnectionState is set to  "NotConnected" and pending  requests are aborted, no exceptions are thrown.
                    // If  pipe server is not available yet, because launcher still not fully initialized, broker.DispatchRequest()  will throw
                    while (_adapter.ConnectionState==NamedPipeConnectionState.Connecting)
                    {
                        System.Threading.Thread.Sleep(retryConnectionPauseMs);
                        // Every  100  ms for first  5  sec;  every  second for  5 seconds to the end of the 1st minute , every  5 seconds afterwards
                        if (connectionStateTimer.Elapsed.TotalMinutes > 1)
                            retryConnectionPauseMs = 5000;
                        else if (connectionStateTimer.Elapsed.TotalSeconds > 5)
                            retryConnectionPauseMs = 1000;
                    }
                    Logger.Info("Connected to Launcher Pipe.");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            });
        }


    }
}
