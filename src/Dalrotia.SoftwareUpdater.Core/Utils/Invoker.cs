/*
 * Gets a localized message by loading the signed WebUI assembly from this assembly's folder and
 * calling its static GlobalTranslate method through reflection. The file stays locked while its
 * signature is checked and while it is loaded, and every failure path ends in an empty string.
 */
using System;
using System.IO;
using System.Reflection;
using Dalrotia.SoftwareUpdater.Core.CertificateTools;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public static class Invoker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// CodeBase is a file URI, so its path is unescaped, turning %20 back into spaces, before
        /// the folder is taken.
        /// </summary>
        static string AssemblyDirectory
        {
            get
            {
                var codebase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(codebase.Path));
            }
        }

        public static string InvokeLocalizedMessage(string messageId, params object[] parameter)
        {
            try
            {
                var libpath = Path.Combine(AssemblyDirectory, @"Dalrotia.SoftwareUpdater.WebUI.dll");

                using (FileLockHandle.CreateFileAndSetWithReadAccess(libpath))
                {
                    var verifier = new AuthenticodeVerifier();
                    // The assembly is loaded only when its signature verifies for
                    // KnownCommonNames.Dalrotia; otherwise an empty string is returned.
                    if (!verifier.VerifySignature(libpath, KnownCommonNames.Dalrotia).IsSuccessful)
                    {
                        Logger.Error("Invalid signature for file: {0}", libpath);
                    }
                    else
                    {
                        // ReSharper disable once AssignNullToNotNullAttribute
                        var target = Assembly.LoadFrom(libpath);
                        if (target != null)
                        {
                            // With throwOnError set to true, a missing type throws, and the catch
                            // turns that into an empty string.
                            var type = target.GetType("Dalrotia.SoftwareUpdater.WebUI.ScriptApis.ScriptApiBase", true);
                            // The params array goes in as one argument, so GlobalTranslate
                            // receives messageId and the whole array; a null result returns null,
                            // not an empty string.
                            return type.GetMethod("GlobalTranslate").Invoke(null, new object[] { messageId, parameter })?.ToString();
                        }

                        Logger.Error("Load of resources for localization failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Exception during localisation from within Class Core.Invoker: {0}", ex.Message);
            }

            return string.Empty;
        }
    }
}
