/*
 * Firewall rule action values that match the type library; MAX only bounds the range and comes
 * after block and allow.
 */
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [TypeIdentifierAttribute("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2
    }
}
