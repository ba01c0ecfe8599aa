/*
 * Request shape for opening a guest file by path and mode; neither property has a JsonProperty, so
 * their JSON names follow the serializer's default naming.
 */
namespace qga.Service.JsonSchemas
{
    public class GuestFileOpen
    {
        public GuestFileOpen()
        {
            
        }

        public class GuestFileOpenCommand : BasickCommand
        {
            public GuestFileOpenArgument Arguments { get; set; }

            public GuestFileOpenCommand()
            {

            }
        }

        public class GuestFileOpenArgument
        {
            public string Path { get; set; }
            public string Mode { get; set; }
        }
    }
}
