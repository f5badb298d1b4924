// Stand-in for Polenter SharpSerializer: only the call the project makes, reading an object of a
// given type from a stream. The stream holds the object as JSON text (UTF-8), read by
// Newtonsoft.Json.
using System.IO;
using Newtonsoft.Json;

namespace Polenter.Serialization
{
    public class SharpSerializer
    {
        public static T Deserialize<T>(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            using (var json = new JsonTextReader(reader))
            {
                return JsonSerializer.CreateDefault().Deserialize<T>(json);
            }
        }
    }
}
