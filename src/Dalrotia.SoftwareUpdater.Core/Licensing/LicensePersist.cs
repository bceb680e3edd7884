using System;
using System.IO;
using NLog;
using ServiceStack.Text;
using Dalrotia.SoftwareUpdater.Core.Signature;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class LicensePersist
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly object lockSaveLicense = new object();

        // Save the license object into a local file. We skip this on errors, and we add an additional token to force 
        // reloading/updates. Local access license - V2, April 2020, with message signature fixes
        internal void SecureSaveLicense(SwuLicenseStatus license)
        {
            try
            {
                if (license == null)
                {
                    Log.Warn("Save License Info invalid argument");
                    return;
                }

                string licenseContent = JsonSerializer.SerializeToString(license);
                if (!string.IsNullOrWhiteSpace(licenseContent))
                {
                    this.SecureSaveLicenseInfo(licenseContent);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        // Load the license from file in case we cannot connect to the backend. Methods to protect against
        // attacks which may be possibly executed on them by unprivileged users. Local access license - V2, April 2020, with 
        // message signature fixes
        internal SwuLicenseStatus SecureReadLicense()
        {
            try
            {
                string licenseFileContent = this.SecureReadLicenseInfo();
                if (!string.IsNullOrWhiteSpace(licenseFileContent))
                {
                    return JsonSerializer.DeserializeFromString<SwuLicenseStatus>(licenseFileContent);
                }
                else
                {
                    Log.Warn("Read License Info return null or empty");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return null;
        }

        // Save the license object into a local file. We add an additional token to force updates, should the file become too old.
        // We use our secured file access here in order to be sure that only the correct accounts have access to modify the file.
        // Local access license, May 2020, with message signature fixes
        internal void SecureSaveLicenseInfo(string licenseFileContent)
        {
            lock (this.lockSaveLicense)
            {
                try
                {
                    if (licenseFileContent.Length > 0)
                    {
                        // File layout: an 8-character date token, then the JSON, then a
                        // 44-character base64 MAC. A SHA-256 MAC is 32 bytes, which encodes to 44
                        // characters.
                        licenseFileContent = TodayToken + licenseFileContent;

                        var macCode = new MsgAuthCode();
                        macCode.Initialize();
                        var hash = Convert.ToBase64String(macCode.MacDataSha256(System.Text.Encoding.UTF8.GetBytes(licenseFileContent)));
                        
                        licenseFileContent += hash;
                        FileSecurityExtension.WriteFileAsReadOnly(ProductInfo.FullLicenseFilePath, licenseFileContent, false);
                    }
                    else
                    {
                        Log.Error("Empty licensing data - file not saved");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to save the license data file: " + ex.Message);
                }
            }
        }

        // Read the license object from a local file. We force updates if the file becomes too old. Local access license.
        // We use our secured file access here in order to be sure that only the correct accounts have access to modify the file.
        // Local access license, May 2020
        internal string SecureReadLicenseInfo()
        {
            try
            {
                bool resultedInDelete = false;
                string licenseFileContent;

                if (File.Exists(ProductInfo.FullLicenseFilePath))
                {
                    licenseFileContent = File.ReadAllText(ProductInfo.FullLicenseFilePath);
                }
                else
                {
                    Log.Error("Licensing file not found");
                    return null;
                }

                // Content shorter than 44 characters cannot hold the MAC, so the file is deleted.
                if (string.IsNullOrWhiteSpace(licenseFileContent) || licenseFileContent.Length < 44)
                {
                    Log.Error("Empty licensing file. Deleting file");
                    File.Delete(ProductInfo.FullLicenseFilePath);
                    return null;
                }

                // security enhancements - a cached license file is not usable past a specific time frame
                // do not accept files for which the Last Modified Time is too old (April 2020)
                var tmLastModified = File.GetLastWriteTime(ProductInfo.FullLicenseFilePath);
                // Uses local time, so the age is measured against the local clock.
                TimeSpan ts = System.DateTime.Now - tmLastModified;

                // Licensing 5.1.41 => MRC Expiry delay of one month + two months for grace period. (12-day expiry date for the certificate)
                // That being said for the fallback to expire after the max allowed time (12 days), we accept files which are maximum
                // 90 days old (=3 months)
                if (ts.TotalHours > 2160)
                {
                    Log.Error("Licensing file is too old to be used as fallback. Deleting file (LM)");
                    // we no longer stop reading the file here, because we will not evaluate the return value for licensed / not licensed anymore.
                    // this means, though, that we need to unlink the offending .lic file here.
                    resultedInDelete = true;
                }

                // The following lines separate the cryptographic token (last 44 chars) and the rest 
                string licenseFileContentHash = licenseFileContent.Substring(licenseFileContent.Length - 44);
                licenseFileContent = licenseFileContent.Substring(0, licenseFileContent.Length - 44);

                var macCode = new MsgAuthCode();
                macCode.Initialize();
                var computedHash = Convert.ToBase64String(macCode.MacDataSha256(System.Text.Encoding.UTF8.GetBytes(licenseFileContent)));

                if (String.Compare(computedHash, licenseFileContentHash, StringComparison.InvariantCulture) != 0)
                {
                    Log.Error("Lic file validation error. Deleting file");
                    File.Delete(ProductInfo.FullLicenseFilePath);
                    return null;
                }

                // security enhancements - a cached license file cached yesterday can still be used as a fallback license
                try
                {
                    // If the remainder is shorter than 8 characters, Substring throws. That path
                    // returns null without deleting the file.
                    string actualToken = licenseFileContent.Substring(0, 8);
                    // Only today's or yesterday's token passes. A file stamped two days ago is
                    // still returned, but it is deleted.
                    if (actualToken != TodayToken && actualToken != YesterdayToken)
                    {
                        Log.Error("Licensing file is (still) too old to be used as fallback. Deleting file (FT)");
                        resultedInDelete = true;
                        // we no longer stop reading the file here, because we will not evaluate the return value for licensed / not licensed anymore.
                        // this means, though, that we need to unlink the offending .lic file here.
                    }

                    // following removes the token we have added
                    licenseFileContent = licenseFileContent.Substring(8, licenseFileContent.Length - 8);
                }
                catch (Exception ex)
                {
                    Log.Error("Lic file processing error. Deleting file: " + ex.Message);
                    return null;
                }

                // check parameter set above
                if (resultedInDelete == true)
                {
                    File.Delete(ProductInfo.FullLicenseFilePath);
                }

                // The content is returned even when the file was just deleted for age or token.
                return licenseFileContent;
            }
            catch (IOException ioEx)
            {
                Log.Error("IO Error when accessing the lic file: " + ioEx.Message);
            }

            return null;
        }

        /// <summary>
        /// Local date as yyyyMMdd, always 8 characters.
        /// </summary>
        private string TodayToken
        {
            get
            {
                DateTime tNow = System.DateTime.Now;
                return tNow.Year.ToString("D4") + tNow.Month.ToString("D2") + tNow.Day.ToString("D2");
            }
        }

        /// <summary>
        /// Same format as TodayToken, for the previous local day.
        /// </summary>
        private string YesterdayToken
        {
            get
            {
                DateTime tNow = System.DateTime.Now;
                DateTime tYesterday = tNow.Subtract(new TimeSpan(1, 0, 0, 0));
                return tYesterday.Year.ToString("D4") + tYesterday.Month.ToString("D2") + tYesterday.Day.ToString("D2");
            }
        }
    }
}
