using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Bririvan.GatewayMachineService {
    /// <summary>
    /// The update service: Step runs on its own loop, and the pipe named after the service answers
    /// one JSON request for each connection.
    /// </summary>
    sealed class UpdateService : ServiceBase {
        /// <summary>
        /// The client's process id comes from the pipe handle, not from the request body.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
        readonly MachineIdentity identity;
        readonly CancellationTokenSource stopping = new CancellationTokenSource();
        WindowsHost host;
        Transactions transactions;
        Thread loop, pipe;

        UpdateService(MachineIdentity identity) { this.identity = identity; ServiceName = identity.Service; }

        /// <summary>
        /// Exit codes: 2 for a wrong file name or arguments, 1 for a failed seed, 0 otherwise.
        /// </summary>
        static int Main(string[] args) {
            // Setup installs the service as id.Service + ".exe", so the file name picks the channel.
            string name = Path.GetFileNameWithoutExtension(typeof(UpdateService).Assembly.Location);
            var identity = new MachineIdentity(name == new MachineIdentity(true).Service);
            if (name != identity.Service) { Console.Error.WriteLine(name + ": not a service name of either channel."); return 2; }
            // "--seed <version>" writes or repairs the journal and exits without starting the
            // service.
            if (args.Length == 2 && args[0] == "--seed") {
                try { new WindowsHost(identity, new TrustResources()).Seed(args[1]); return 0; }
                catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
            }
            if (args.Length != 0) return 2;
            Run(new UpdateService(identity));
            return 0;
        }

        protected override void OnStart(string[] args) {
            host = new WindowsHost(identity, new TrustResources());
            transactions = new Transactions(host, host.Read());
            // One Step per second. Cancel wakes the wait, so the loop exits without sleeping the
            // full second.
            loop = new Thread(() => { while (!stopping.Token.WaitHandle.WaitOne(1000)) transactions.Step(); }) { IsBackground = true };
            pipe = new Thread(Listen) { IsBackground = true };
            loop.Start(); pipe.Start();
        }

        protected override void OnStop() {
            stopping.Cancel();
            // Cancelling the token ends a pending WaitForConnectionAsync, so the listener thread
            // returns.
            pipe.Join();
            // A running installer or download keeps the loop busy; its journal resumes it at the next start.
            loop.Join(TimeSpan.FromSeconds(20));
            transactions.Dispose();
        }

        void Listen() {
            // SYSTEM gets full control of the pipe; authenticated users may only read and write.
            var access = new PipeSecurity();
            access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            while (!stopping.IsCancellationRequested) {
                try {
                    // With one instance, clients are served one at a time; message mode lets Serve
                    // detect the end of each request.
                    using (var server = new NamedPipeServerStream(identity.Service, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 4096, 4096, access)) {
                        server.WaitForConnectionAsync(stopping.Token).Wait();
                        Serve(server);
                    }
                } catch (Exception error) {
                    // The canceled wait surfaces here as an exception, and during stop it ends the
                    // listener silently.
                    if (stopping.IsCancellationRequested) return;
                    host.Report("pipe", "IO_ERROR", error);
                    // Waits a second after an error before creating the pipe again.
                    stopping.Token.WaitHandle.WaitOne(1000);
                }
            }
        }

        void Serve(NamedPipeServerStream server) {
            var request = new MemoryStream();
            var buffer = new byte[4096];
            do {
                int read = server.Read(buffer, 0, buffer.Length);
                // A read of 0 means the client closed before the message was complete. Requests
                // are capped at 64 KiB.
                if (read == 0 || request.Length + read > 65536) throw new InvalidDataException("Incomplete or oversized pipe request.");
                request.Write(buffer, 0, read);
            } while (!server.IsMessageComplete);
            uint processId;
            if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out processId)) throw new Win32Exception();
            // The pipe reports the client's user only after the request has been read.
            string sid = null;
            server.RunAsClient(() => { using (var user = WindowsIdentity.GetCurrent(true)) sid = user.User.Value; });
            string answer;
            using (var client = new ClientProcess(Process.GetProcessById((int)processId), sid)) answer = Answer(transactions, Encoding.UTF8.GetString(request.ToArray()), client);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            server.Write(bytes, 0, bytes.Length);
            // Waits until the client has read the answer before the pipe is disposed.
            server.WaitForPipeDrain();
        }

        /// <summary>
        /// The JSON answer to one request: the transaction snapshot, or {"error": code} for a
        /// ServiceError.
        /// </summary>
        internal static string Answer(Transactions transactions, string request, ClientProcess client) {
            var json = new JavaScriptSerializer();
            try { return json.Serialize(transactions.Handle(json.Deserialize<Request>(request), client)); }
            catch (ServiceError error) { return json.Serialize(new Dictionary<string, object> { { "error", error.Code } }); }
        }
    }
}
