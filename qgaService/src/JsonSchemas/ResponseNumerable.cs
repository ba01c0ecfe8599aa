/*
 * Generic reply envelope that reads the "return" key as a long.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public class ResponseNumerable
    {
        [JsonProperty(PropertyName = "return")]
        public long Return { get; set; }
    }
}
