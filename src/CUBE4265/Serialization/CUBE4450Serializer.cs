using System.Text;
using Newtonsoft.Json;

namespace CUBE4265.Serialization
{
    /// <summary>
    /// The bodies of CUBE requests and replies: JSON in UTF-8, no type names, null members left
    /// out.
    /// </summary>
    public class CUBE4450Serializer : ICUBEBinarySerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        public byte[] SerializeToArray(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Settings));
        }

        public T DeserializeFromBuffer<T>(byte[] buffer)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(buffer), Settings);
        }
    }
}
