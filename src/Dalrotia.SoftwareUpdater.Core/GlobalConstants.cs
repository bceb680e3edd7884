/*
 * Holds two shared static strings, each a braced identifier after a Global\ prefix, named for
 * starting and stopping toast notifications.
 */
namespace Dalrotia.SoftwareUpdater.Core
{
    public class GlobalConstants
    {
        public static string ToastNotificationsInitializer = @"Global\{12ED0AA0-EBA9-46EE-B7D1-26E657331912}";

        public static string ToastNotificationsTerminator = @"Global\{0D1E0EC2-3A2A-4849-ACD9-48848A8D561C}";
    }

}
