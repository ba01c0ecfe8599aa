/*
 * Request and reply shapes for writing base64-encoded bytes to an open guest file handle; the
 * reply reports how many bytes were written.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public static class GuestFileWrite
    {

        public class GuestFileWriteCommand : BasickCommand
        {
            public GuestFileWriteArgument Arguments { get; set; }
        }

        public class GuestFileWriteArgument
        {
            public int Handle { get; set; }
            [JsonProperty(PropertyName = "buf-b64")]
            public string Buffer { get; set; }
            public int Count { get; set; }
        }

        public class GuestFileWriteReturn
        {
            [JsonProperty(PropertyName = "return")]
            public GuestFileWriteReturnObject Return { get; set; }
        }

        public class GuestFileWriteReturnObject
        {
            [JsonProperty(PropertyName = "count")]
            public int Count { get; set; }
            [JsonProperty(PropertyName = "eof")]
            public bool Eof { get; set; }

            /// <summary>
            /// Count starts at -1, so a reply without a count key leaves -1 rather than 0, because
            /// the deserializer only sets keys that are present.
            /// </summary>
            public GuestFileWriteReturnObject()
            {
                Count = -1;
            }
        }

    }
}
