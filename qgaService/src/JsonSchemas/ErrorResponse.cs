/*
 * Shapes the error reply as {"error":{"class":...,"desc":...}}, which
 * GenericUtils.CreateErrorResponse fills and turns into UTF-8 bytes.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public class ErrorResponse
    {
        [JsonProperty(PropertyName = "error")]
        public ErrorObject Error { get; set; }

        public class ErrorObject
        {
            [JsonProperty(PropertyName = "class")]
            public string Class { get; set; }
            [JsonProperty(PropertyName = "desc")]
            public string Desc { get; set; }
        }
    }
}
