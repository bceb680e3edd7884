/*
 * Maintains Windows Firewall rules, through the HNetCfg COM policy object, for the toast
 * notifications bridge executable beside the current process. CreateFirewallRules first runs
 * RulesSmartCleanup, which removes every rule with the bridge's name when there are more than
 * three such rules or any of them points at another path. It then adds an inbound TCP rule for
 * each profile that lacks one: block on Public, allow on Domain and Private. The RuleExists
 * overloads scan the whole rule collection by name, and one of them also matches the profile
 * value.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Dalrotia.Acp;
using Dalrotia.Acp.Endpoints.NamedPipe;
using Dalrotia.Acp.Messages;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Licensing;
using Dalrotia.SoftwareUpdater.Licensing.ResourceTypes;
using NLog;
using License = Dalrotia.SoftwareUpdater.Licensing.ResourceTypes.License;
using System.Security.Cryptography.X509Certificates;
using Dalrotia.Acp.Messages.JsonApi;
using NetFwTypeLib;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    public class FirwallManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Any exception, including failure to create the COM object, is logged and ends the
        /// cleanup without further changes.
        /// </summary>
        private static void RulesSmartCleanup()
        {
            try
            {
                // Create the FwPolicy2 object.
                INetFwPolicy2 fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                string ruleName = "Dalrotia.SoftwareUpdater.ToastNotificationsBridge";
                string ruleForThisInstance = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DalrotiaSoftwareUpdaterToastNotificationsBridge.exe");
                SoftwareUpdater.Profiles[] profiles = { SoftwareUpdater.Profiles.Public, SoftwareUpdater.Profiles.Domain, SoftwareUpdater.Profiles.Private };
                int ruleCount = 0, expectedCount = profiles.Length;

                // With three or fewer rules in total there cannot be more than three named rules,
                // so the scan is skipped.
                if (fwPolicy2.Rules == null || fwPolicy2.Rules.Count <= profiles.Length)
                {
                    Logger.Info("Rules for toastnotification require no clean up -- too few rules ");
                    return;
                }

                foreach (INetFwRule rule in fwPolicy2.Rules)
                {
                    if (rule.Name == ruleName)
                    {
                        ruleCount++;
                    }

                    // Setting ruleCount past the limit marks the set for removal in the check
                    // after the loop. A fourth named rule, or one whose path differs ignoring
                    // case, triggers this.
                    if (ruleCount > expectedCount || (rule.Name == ruleName && rule.ApplicationName?.ToUpper() != ruleForThisInstance.ToUpper()))
                    {
                        ruleCount = expectedCount + 1;
                        Logger.Warn("Found rules for toastnotification in different folder, these rules will be overridden ! ");
                        break;
                    }
                }
                if (ruleCount > expectedCount)
                {
                    Logger.Info("Too many rules for toastnotification, cleaning up !");
                    // Remove deletes by name, so it is called repeatedly until no rule of that
                    // name is left.
                    while (RuleExists(fwPolicy2, ruleName))
                    {
                        Logger.Info("Removing rule {0} ", ruleName);
                        fwPolicy2.Rules.Remove(ruleName);
                    }
                }
                else
                {
                    Logger.Info("Rules for toastnotification require no clean up ");
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Cleanup runs first so that rules it removed are recreated below with this instance's
        /// path.
        /// </summary>
        public static void CreateFirewallRules()
        {
            try
            {
                RulesSmartCleanup();

                // Create the FwPolicy2 object.
                INetFwPolicy2 fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                string ruleName = "Dalrotia.SoftwareUpdater.ToastNotificationsBridge";
                string ruleForThisInstance = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DalrotiaSoftwareUpdaterToastNotificationsBridge.exe");
                // Create a new Firewall Rule object.
                foreach (SoftwareUpdater.Profiles profile in new[] { SoftwareUpdater.Profiles.Public, SoftwareUpdater.Profiles.Domain, SoftwareUpdater.Profiles.Private })
                { 
                    INetFwRule firewallRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    firewallRule.Name = ruleName;
                    firewallRule.ApplicationName = ruleForThisInstance;
                    firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                    // Public gets a block rule; Domain and Private keep allow.
                    if (profile == SoftwareUpdater.Profiles.Public)
                    {
                        firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                    }
                    firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                    firewallRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                    firewallRule.InterfaceTypes = "All";
                    // The profile enum value is cast straight into the rule's profile field, and
                    // RuleExists compares against the same cast.
                    firewallRule.Profiles = (int)profile;
                    firewallRule.Enabled = true;

                    // Existence is checked per name and profile, so rerunning adds rules only for
                    // profiles that have none.
                    if (!RuleExists(fwPolicy2, firewallRule.Name, profile))
                    {
                        Logger.Info(string.Format("Rule {0}, Profile {1} created", ruleName, profile));
                        fwPolicy2.Rules.Add(firewallRule);
                    }
                    else
                    {
                        Logger.Info(string.Format("Rule {0}, Profile {1} was not created because it already exists", ruleName, profile));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

        }
        /// <summary>
        /// True when a rule has this name and its profile value equals the given profile.
        /// </summary>
        static bool RuleExists(INetFwPolicy2 fwPolicy, string ruleName, SoftwareUpdater.Profiles profile)
        {
            foreach (INetFwRule fwRule in fwPolicy.Rules)
            {
                if (fwRule.Name == ruleName && fwRule.Profiles == (int)profile)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Matches by name alone, across all profiles.
        /// </summary>
        static bool RuleExists(INetFwPolicy2 fwPolicy, string ruleName)
        {
            foreach (INetFwRule rule in fwPolicy.Rules)
            {
                if (rule.Name == ruleName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
