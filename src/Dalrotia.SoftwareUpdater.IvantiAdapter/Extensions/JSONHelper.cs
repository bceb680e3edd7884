/*
 * Extension methods that turn any object into a JSON string with JavaScriptSerializer, optionally
 * with a custom nesting limit; each call builds a fresh serializer.
 */
using System.Web.Script.Serialization;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Extensions
{
    public static class JSONHelper
    {
        public static string ToJSON(this object obj)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        public static string ToJSON(this object obj, int recursionDepth)
        {
            // If the object graph nests deeper than recursionDepth, Serialize throws instead of
            // returning a string.
            JavaScriptSerializer serializer = new JavaScriptSerializer { RecursionLimit = recursionDepth };
            return serializer.Serialize(obj);
        }
    }
}
