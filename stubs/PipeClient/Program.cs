// Stand-in for the Explorer shell extension: sends one PipeMessage (UTF-16 JSON) over SyncDrive's
// named pipe and prints the reply.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PipeClient
{
    /// <summary>
    /// The shell extension's side of the pipe: one request, then the reply if one comes.
    /// </summary>
    public static class Program
    {
        public const string ExplorerPipe = "Jalvaria.SyncDrive.ExplorerPipe";
        public const string Usage = "usage: PipeClient.exe [--pipe NAME] COMMAND_ID [PAYLOAD]\n" +
            "  NAME defaults to " + ExplorerPipe + " (the backup pipe is Jalvaria.SyncDrive.BackupPipe).";

        public static int Main(string[] args)
        {
            int i = 0;
            string pipe = ExplorerPipe;
            if (args.Length > 1 && args[0] == "--pipe")
            {
                pipe = args[1];
                i = 2;
            }
            uint commandId;
            if (args.Length <= i || !uint.TryParse(args[i], out commandId))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string reply = Send(pipe, commandId, args.Length > i + 1 ? args[i + 1] : "", 3000);
            Console.WriteLine(reply ?? "(no reply)");
            return 0;
        }

        /// <summary>
        /// Sends the message and returns the reply's JSON, or null when none comes within the wait.
        /// </summary>
        public static string Send(string pipe, uint commandId, string payload, int waitMilliseconds)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                client.Connect(waitMilliseconds);
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "CommandId", commandId }, { "Payload", payload } });
                byte[] request = Encoding.Unicode.GetBytes(json);
                client.Write(request, 0, request.Length);
                client.Flush();

                byte[] buffer = new byte[4096];
                Task<int> read = client.ReadAsync(buffer, 0, buffer.Length);
                return read.Wait(waitMilliseconds) && read.Result > 0 ? Encoding.Unicode.GetString(buffer, 0, read.Result) : null;
            }
        }
    }
}
