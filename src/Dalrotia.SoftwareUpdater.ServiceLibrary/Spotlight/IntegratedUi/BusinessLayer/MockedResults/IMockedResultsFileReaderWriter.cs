/*
 * Reads and writes mocked results as JSON files: Read loads the whole file text and deserializes
 * it with ServiceStack, while Write serializes the content and creates or overwrites the file. I/O
 * and parse errors propagate to the caller.
 */
using System.IO;
using ServiceStack;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public interface IMockedResultsFileReaderWriter
    {
        T Read<T>(string filePath);

        void Write<T>(string filePath, T content);
    }


    public class MockedResultsFileReaderWriter : IMockedResultsFileReaderWriter
    {
        public T Read<T>(string filePath)
        {
            var json = File.ReadAllText(filePath);
            return json.FromJson<T>();
        }

        public void Write<T>(string filePath, T content)
        {
            var json = content.ToJson();
            File.WriteAllText(filePath, json);
        }
    }
}
