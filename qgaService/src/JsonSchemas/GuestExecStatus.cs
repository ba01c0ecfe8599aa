/*
 * Request and reply shapes for asking about a process by its pid. The reply's return member
 * deserializes into GuestExec.GuestExecReturnOject, which reads the same exit-code, exited and pid
 * keys and holds int handle fields.
 */
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public static class GuestExecStatus
    {
        public class GuestExecStatusCommand : BasickCommand
        {
            /// <summary>
            /// Has no JsonProperty, so its JSON name follows the serializer's default naming.
            /// </summary>
            public GuestExecStatusArgument Arguments { get; set; }
        }
        
        public class GuestExecStatusArgument
        {
            /// <summary>
            /// Sent as an int, while every pid in the reply types is a long.
            /// </summary>
            public int Pid { get; set; }
        }
        
        public class GuestExecReturn
        {
            [JsonProperty(PropertyName = "return")]
            public GuestExec.GuestExecReturnOject Return { get; set; }
        }
    
        public class GuestExecReturnOject
        {
            [JsonProperty(PropertyName = "exit-code")]
            public long ExitCode { get; set; }
            [JsonProperty(PropertyName = "exited")]
            public bool Exited { get; set; }
            [JsonProperty(PropertyName = "handle_stdin")]
            public long StdIn { get; set; }
            [JsonProperty(PropertyName = "handle_stdout")]
            public long StdOut { get; set; }
            [JsonProperty(PropertyName = "handle_std_err")]
            public long StdErr { get; set; }
            [JsonProperty(PropertyName = "pid")]
            public long Pid { get; set; }

        }
    }
}
