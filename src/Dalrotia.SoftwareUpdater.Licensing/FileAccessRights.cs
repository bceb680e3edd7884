using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dalrotia.SoftwareUpdater.Licensing
{
    public interface IFileAccessRights
    {
        void RemoveAccessRights(string path, FileSecurity fileSecurity, WellKnownSidType[] excludeSidTypes);
    }

    public class FileAccessRights : IFileAccessRights
    {
        /// <summary>
        /// Leaves the file only to the accounts of the given kinds: their rules, inherited ones too, become
        /// the file's own, inheritance is cut and every other rule is removed.
        /// </summary>
        public void RemoveAccessRights(string path, FileSecurity fileSecurity, WellKnownSidType[] excludeSidTypes)
        {
            var rules = fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
            fileSecurity.SetAccessRuleProtection(true, false);
            rules.ForEach(rule => fileSecurity.PurgeAccessRules(rule.IdentityReference));
            rules.Where(rule => excludeSidTypes.Any(((SecurityIdentifier)rule.IdentityReference).IsWellKnown)).ToList()
                .ForEach(rule => fileSecurity.AddAccessRule(new FileSystemAccessRule(rule.IdentityReference, rule.FileSystemRights, rule.AccessControlType)));
            File.SetAccessControl(path, fileSecurity);
        }
    }
}
