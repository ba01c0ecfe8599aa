/*
 * Request and reply shapes for reading from an open guest file. The request names a handle and a
 * byte count, and the reply returns the bytes as base64 text with the count read and an
 * end-of-file flag.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public static class GuestFileRead
    {

        public class GuestFileReadCommand : BasickCommand
        {
            public GuestFileReadArgument Arguments { get; set; }
        }

        public class GuestFileReadArgument
        {
            public int Count { get; set; }
            public int Handle { get; set; }
        }

        public class GuestFileReadReturn
        {
            [JsonProperty(PropertyName = "return")]
            public GuestFileReturnObject Return { get; set; }
        }

        public class GuestFileReturnObject
        {
            [JsonProperty(PropertyName = "buf-b64")]
            public string Buffer { get; set; }
            [JsonProperty(PropertyName = "count")]
            public long Count { get; set; }
            [JsonProperty(PropertyName = "eof")]
            public bool Eof { get; set; }
        }
    }
}
