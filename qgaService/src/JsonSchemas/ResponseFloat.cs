/*
 * Generic reply envelope that reads the "return" key as a float.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    class ResponseFloat
    {
        [JsonProperty(PropertyName = "return")]
        public float Return { get; set; }         
    }
}
