using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// Embedded COM types of the shell's automation library (Microsoft Shell Controls And
    /// Automation); only the members Helper calls are declared, reached through IDispatch, so
    /// each DispId and Guid must match the system type library.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder
    {
        [DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems Items();

        [DispId(0x60020009)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDetailsOf([In, MarshalAs(UnmanagedType.Struct)] object vItem, [In] int iColumn);
    }

    [ComImport, TypeIdentifier, Guid("744129E0-CBE5-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItems
    {
        [DispId(0x60020003)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem Item([In, MarshalAs(UnmanagedType.Struct)] object index);
    }

    [ComImport, TypeIdentifier, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem
    {
    }
}
