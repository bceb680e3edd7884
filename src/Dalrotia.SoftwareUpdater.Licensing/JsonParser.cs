/*
 * Writes one License as JSON to an open file stream and reads one back, through ServiceStack.Text.
 * The caller opens and positions the stream, and JSON field names follow License's DataMember
 * names.
 */
using System.IO;
using Dalrotia.SoftwareUpdater.Licensing.ResourceTypes;
using ServiceStack.Text;

namespace Dalrotia.SoftwareUpdater.Licensing
{
    public interface IJsonParser
    {
        void SerializeObjectToJsonFileStream(FileStream fileStream, License license);

        License DeserializeJsonFromFileStreamToObject(FileStream fileStream);
    }

    public class JsonParser : IJsonParser
    {
        public void SerializeObjectToJsonFileStream(FileStream fileStream, License license)
        {
            JsonSerializer.SerializeToStream(license, fileStream);
        }

        public License DeserializeJsonFromFileStreamToObject(FileStream fileStream)
        {
            // Reads from the stream's current position, so a stream just written must be rewound
            // before it is read back.
            return JsonSerializer.DeserializeFromStream<License>(fileStream);
        }
    }
}
