/*
 * Generic store for values of T, with push, peek and clear operations.
 */
namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public interface IStash<T>
    {
        void Push(T data);

        T Peek();

        void Clear();
    }
}
