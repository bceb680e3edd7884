/*
 * Provides one shared static dictionary, filled with two keys by the type's static constructor.
 */
using System.Collections.Generic;

namespace Dalrotia.SoftwareUpdater.Inspector.Collectors.Patcher
{
    public class Blacklist
    {
        public static Dictionary<string, string> blacklist;
        
        static Blacklist()
        {
            blacklist = new Dictionary<string, string>();

            // Add throws on a duplicate key, so entries must differ.
            blacklist.Add("1-117-1231-16044",  "");

            blacklist.Add("1-115-520-166", "");
        }
    }
}
