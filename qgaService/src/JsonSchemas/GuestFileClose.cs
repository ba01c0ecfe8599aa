/*
 * Request shape for closing a guest file; it carries only the handle number of the open file.
 */
namespace qga.Service.JsonSchemas
{
    public static class GuestFileClose
    {
        public class GuestFileCloseCommand : BasickCommand
        {
            public GuestFileCloseArgument Arguments { get; set; }

            public GuestFileCloseCommand()
            {
            }
        }

        public class GuestFileCloseArgument
        {
            public int Handle { get; set; }
        }
    }
}
