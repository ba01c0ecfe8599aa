/*
 * Reply shape whose return object holds only the version string; other keys in the reply are
 * skipped when it is deserialized.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public static class GuestInfo
    {
        public class GuestInfoReturn
        {
            [JsonProperty(PropertyName = "return")]
            public GuestInfoReturnObject Return { get; set; }
        }

        public class GuestInfoReturnObject
        {
            [JsonProperty(PropertyName = "version")]
            public string Version { get; set; }
        }
    }
}
