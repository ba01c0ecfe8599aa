/*
 * Sync request carrying a numeric id, and a reply whose return value is read as a long.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public static class GuestSync
    {
        public class GuestSyncCommand : BasickCommand
        {
            [JsonProperty(PropertyName = "arguments")]
            public GuestSyncArgument Arguments { get; set; }
        }

        public class GuestSyncArgument
        {
            /// <summary>
            /// Has no JsonProperty, so its JSON name follows the serializer's default naming.
            /// </summary>
            public long Id { get; set; }
        }

        public class GuestSyncReturn
        {
            [JsonProperty(PropertyName = "return")]
            public long Return { get; set; }
        }
    }
}
