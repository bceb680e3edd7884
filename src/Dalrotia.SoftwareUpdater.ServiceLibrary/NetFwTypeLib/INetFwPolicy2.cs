/*
 * Embedded COM interop view of the Windows Firewall policy that exposes only its rules collection
 * and matches the full interface by GUID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport, TypeIdentifier, Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    public interface INetFwPolicy2
    {
        [DispId(7)]
        INetFwRules Rules{[MethodImpl(MethodImplOptions.InternalCall), DispId(7)][return : MarshalAs(UnmanagedType.Interface)] get;}
    }
}
