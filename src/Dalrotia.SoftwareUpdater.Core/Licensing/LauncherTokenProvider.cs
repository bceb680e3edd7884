/*
 * Reads an access token and the user's first and last name from an XML settings file under the
 * common application data folder, and exposes them through read-only properties. The file is read
 * once, in the constructor. The token comes from the first AppSettings node that has a token
 * child; User nodes are searched only when no such node exists. The names are taken from the same
 * node list that produced the token. Any failure to open, parse or query the file is logged and
 * leaves the token null, so callers must handle a null CurrentToken.
 */
using System;
using System.IO;
using System.Xml;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class LauncherTokenProvider : ILauncherTokenProvider
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly string launcherAvSettingsPath;

        private string currentToken;
        private string firstName;
        private string lastName;

        public LauncherTokenProvider()
        {
            // the current Token will be in the AV Settings
            this.launcherAvSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dalrotia\Launcher\settings.avdata");
            // Loading happens only here, so later changes to the file are not seen by this
            // instance.
            this.LoadCurrentToken();
        }

        public string CurrentToken
        {
            get
            {
                return this.currentToken;
            }
        }

        public string FirstName
        {
            get
            {
                return firstName;
            }
        }

        public string LastName
        {
            get
            {
                return lastName;
            }
        }

        /// reads the current token from the AV Settings file (Launcher) (xml format)
        private void LoadCurrentToken()
        {
            this.currentToken = this.ReadTokenFromLauncherSettingsFile();
        }

        private string ReadTokenFromLauncherSettingsFile()
        {
            var launcherAvSettingsXmlDocument = new XmlDocument();

            try
            {
                // read all entries in settings.avdata file
                FileInfo settingsFileInfo = new FileInfo(this.launcherAvSettingsPath);
                // A missing or zero-length file is logged and gives a null token without any
                // attempt to parse it. XmlDocument.Load would throw on an empty file.
                if (settingsFileInfo.Exists == false || settingsFileInfo.Length == 0)
                {
                    Log.Error("Launcher config could not be found");
                    return null;
                }

                // FileShare.ReadWrite allows the open to succeed while another process holds the
                // file open for writing.
                using (var fileStreamIn = new FileStream(this.launcherAvSettingsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    launcherAvSettingsXmlDocument.Load(fileStreamIn);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception accessing the config file: " + ex.Message);
                return null;
            }

            string token = null;

            try
            {
                // The path is relative to the document, so Settings must be the root element. If
                // nothing matches, the list is empty and FindToken returns null.
                XmlNodeList nodeList = launcherAvSettingsXmlDocument.SelectNodes("Settings/AppSettings");
                token = this.FindToken(nodeList);
                if (token == null)
                {
                    Log.Error("No machine token found, searching for user token");
                    // This fallback runs only when no AppSettings node held a token.
                    nodeList = launcherAvSettingsXmlDocument.SelectNodes("Settings/Users/User");
                    token = this.FindToken(nodeList);
                    if (token != null) // token can be null if free & unregistered
                    {
                        this.firstName = this.FindFirstName(nodeList);
                        this.lastName = this.FindLastName(nodeList);
                    }
                    else
                    {
                        Log.Error("No user token found as well - free & unregistered");
                    }
                }

                // nodeList still refers to whichever list produced the token. So the names come
                // from AppSettings nodes for a machine token and from User nodes for a user token.
                if (token != null) // token can be null if free & unregistered
                {
                    // alway use the user info if there this is a paid license
                    this.firstName = this.FindFirstName(nodeList);
                    this.lastName = this.FindLastName(nodeList);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception processing the config file: " + ex.Message);
                return null;
            }

            return token;
        }

        /// <summary>
        /// Scans the nodes in document order and returns the inner text of the first token child it
        /// finds. A token element with empty text returns an empty string, which callers treat as a
        /// found token.
        /// </summary>
        private string FindToken(XmlNodeList nodeList)
        {
            if (nodeList == null)
            {
                return null;
            }

            foreach (var node in nodeList)
            {
                var tokenNode = ((XmlNode)node).SelectSingleNode("token");
                if (tokenNode != null)
                {
                    return tokenNode.InnerText;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same first-match scan as FindToken. The first node with a FirstName wins, even
        /// if a different node held the token.
        /// </summary>
        private string FindFirstName(XmlNodeList nodeList)
        {
            if (nodeList == null)
            {
                return null;
            }

            foreach (var node in nodeList)
            {
                var firstNameNode = ((XmlNode)node).SelectSingleNode("FirstName");
                if (firstNameNode != null)
                {
                    return firstNameNode.InnerText;
                }
            }

            return null;
        }

        /// <summary>
        /// Works like FindFirstName but reads LastName.
        /// </summary>
        private string FindLastName(XmlNodeList nodeList)
        {
            if (nodeList == null)
            {
                return null;
            }

            foreach (var node in nodeList)
            {
                var lastNameNode = ((XmlNode)node).SelectSingleNode("LastName");
                if (lastNameNode != null)
                {
                    return lastNameNode.InnerText;
                }
            }

            return null;
        }
    }
}
