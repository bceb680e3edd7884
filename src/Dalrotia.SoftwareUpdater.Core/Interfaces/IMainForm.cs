/*
 * Window commands: height updates taking a pro flag or for an ad, move, resize, minimize, close,
 * and a signal that a child frame has loaded.
 */
namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    public interface IMainForm
    {
        void UpdateHeight(bool isPro);

        void UpdateHeightAd();

        void MoveMe();

        void ResizeMe();

        void MinimizeMe();

        void ChildFrameLoaded();

        void CloseMe();
    }
}
