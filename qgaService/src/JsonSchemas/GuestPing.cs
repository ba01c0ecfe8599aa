/*
 * Ping request with nothing beyond what BasickCommand carries.
 */
using Newtonsoft.Json;
using qga.Commons;

namespace qga.Service.JsonSchemas
{
    class GuestPing : BasickCommand
    {
        public GuestPing()
        {
        }
    }
}
