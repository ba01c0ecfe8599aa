/*
 * Generic reply envelope that keeps the "return" value untyped, as whatever the deserializer
 * builds.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public class ResponseObject
    {
        [JsonProperty(PropertyName = "return")]
        public object Return { get; set; }
    }
}
