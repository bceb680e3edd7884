/*
 * Builds a JSON body whose activation-code relationship carries the given code as its id.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class LicenseCreateRequest
    {
        public string CreateRequest(string otc)
        {
            return "{\"data\": { \"relationships\": {\"activation-code\": {\"data\": {\"type\": \"activation-codes\",\"id\": \"" + otc + "\"}}}}}";
        }
    }
}
