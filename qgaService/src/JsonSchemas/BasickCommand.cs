using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    /// <summary>
    /// Base of every command; "execute" holds the command's name.
    /// </summary>
    public class BasickCommand
    {
        [JsonProperty(PropertyName = "execute")]
        public string Execute { get; set; }
    }
}
