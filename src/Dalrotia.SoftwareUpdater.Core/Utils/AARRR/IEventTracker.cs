/*
 * Records a named feature use, a heartbeat with no data, and a named app open.
 */
namespace Dalrotia.SoftwareUpdater.Core.Utils.AARRR
{
    public interface IEventTracker
    {
        void FeatureUsed(string featureName);

        void Heartbeat();

        void AppOpen(string name);
    }
}
