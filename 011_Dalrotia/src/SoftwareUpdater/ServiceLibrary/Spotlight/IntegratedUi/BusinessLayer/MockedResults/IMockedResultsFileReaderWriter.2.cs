namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    /// <summary>
    /// Reads and writes mocked result data of any type T at a given file path.
    /// </summary>
    public interface IMockedResultsFileReaderWriter
    {
        T Read<T>(string filePath);

        void Write<T>(string filePath, T content);
    }
}
