/*
 * Names the two business layer kinds a caller can choose between.
 */
namespace Dalrotia.SoftwareUpdater.Patch.Entities.Enums
{
    public enum BusinessLayerType
    {
        ShavlikNative,
        IvantiManaged,
    }
}
