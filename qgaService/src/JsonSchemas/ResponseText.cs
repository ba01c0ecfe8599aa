/*
 * Generic reply envelope that reads the "return" key as a string.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public class ResponseText
    {
        [JsonProperty(PropertyName = "return")]
        public string Return { get; set; }
    }
}
