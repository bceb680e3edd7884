using System.ServiceModel;

namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    /// <summary>
    /// The service's main contract on its named pipe, with the callback clients register through
    /// RegisterCallback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISoftwareUpdaterServiceCallback))]
    public interface ISoftwareUpdaterWithCallBack : ISoftwareUpdater
    {
    }

    /// <summary>
    /// Served by the toast notifications bridge in the user's session.
    /// </summary>
    [ServiceContract]
    public interface IFullscreen
    {
        [OperationContract]
        bool IsActiveUserRunsFullScreen();
    }
}
