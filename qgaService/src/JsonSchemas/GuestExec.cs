/*
 * Describes the exec request and its reply. InternalTools.ExecuteTool reads Arguments.Path to pick
 * a built-in action and reads Params by position. It copies the three handle numbers from the
 * argument into a GuestExecReturnOject, and it writes to a handle only when that handle is above
 * zero.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace qga.Service.JsonSchemas
{
    public static class GuestExec
    {
        public class GuestExecCommand : BasickCommand
        {
            [JsonProperty(PropertyName = "arguments")]
            public GuestExecArgument Arguments { get; set; }

            public GuestExecCommand()
            {
                
            }
        }
    
        public class GuestExecArgument
        {
            /// <summary>
            /// Detach, Params and Path carry no JsonProperty, so their JSON names follow the
            /// serializer's default naming.
            /// </summary>
            public bool Detach { get; set; }
            [JsonProperty(PropertyName = "handle_stdin")]
            public int StdIn { get; set; }
            [JsonProperty(PropertyName = "handle_stdout")]
            public int StdOut { get; set; }
            [JsonProperty(PropertyName = "handle_stderr")]
            public int StdErr { get; set; }
            public List<Params> Params { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Wraps one positional argument; callers index the list, e.g. Params[0] is the gateway in
        /// a network update.
        /// </summary>
        public class Params
        {
            public string Param { get; set; }
        }
     
        public class GuestExecReturn
        {
            [JsonProperty(PropertyName = "return")]
            public GuestExecReturnOject Return { get; set; }
        }
    
        public class GuestExecReturnOject
        {
            [JsonProperty(PropertyName = "exit-code")]
            public long ExitCode { get; set; }
            [JsonProperty(PropertyName = "exited")]
            public bool Exited { get; set; }
        
            [JsonProperty(PropertyName = "handle_stdin")]
            public int StdIn { get; set; }

            [JsonProperty(PropertyName = "handle_stdout")]
            public int StdOut { get; set; }

            [JsonProperty(PropertyName = "handle_stderr")]
            public int StdErr { get; set; }

            [JsonProperty(PropertyName = "pid")]
            public long Pid { get; set; }

        }
    }
}
