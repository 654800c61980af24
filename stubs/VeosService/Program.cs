// Stand-in for the VEOS connection service (not the real one): serves VeosConnectionService on
// 127.0.0.1:7215 for the kernel's VeosServiceClient, prints what the kernel announces and sends
// the shutdown requests typed on stdin.
using System;
using System.Threading.Tasks;
using Grpc.Core;
using torneTec.Veos.Contracts.VeosConnectionService;

namespace torneTec.Veos.Service
{
    internal sealed class ConnectionService : VeosConnectionService.VeosConnectionServiceBase
    {
        private readonly object sync = new object();
        private IServerStreamWriter<ServiceToSimulator> session;

        public override async Task SimulatorSession(IAsyncStreamReader<SimulatorToService> requestStream, IServerStreamWriter<ServiceToSimulator> responseStream, ServerCallContext context)
        {
            lock (sync)
            {
                session = responseStream;
            }

            Console.WriteLine($"Session opened by {context.Peer}.");
            try
            {
                while (await requestStream.MoveNext())
                {
                    var message = requestStream.Current;
                    switch (message.MessageCase)
                    {
                        case SimulatorToService.MessageOneofCase.SimulatorStarted:
                            Console.WriteLine($"SimulatorStarted: {message.SimulatorStarted.SimulatorInfo}");
                            break;
                        case SimulatorToService.MessageOneofCase.ShutdownResponse:
                            var fault = message.ShutdownResponse.Fault ?? new Fault();
                            Console.WriteLine($"ShutdownResponse: {fault.Type} {fault.Message}".TrimEnd());
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is RpcException || ex is OperationCanceledException)
            {
            }
            finally
            {
                lock (sync)
                {
                    if (session == responseStream)
                    {
                        session = null;
                    }
                }

                Console.WriteLine("Session closed.");
            }
        }

        /// <summary>Sends a request on the open session; false when none is open.</summary>
        public async Task<bool> SendAsync(ServiceToSimulator message)
        {
            IServerStreamWriter<ServiceToSimulator> writer;
            lock (sync)
            {
                writer = session;
            }

            if (writer == null)
            {
                return false;
            }

            await writer.WriteAsync(message);
            return true;
        }
    }

    internal static class Program
    {
        private const string Usage = "Usage: shutdown [--force] [--new-version V]";

        private static async Task Main()
        {
            var service = new ConnectionService();
            var server = new Server
            {
                Services = { VeosConnectionService.BindService(service) },
                Ports = { new ServerPort("127.0.0.1", 7215, ServerCredentials.Insecure) },
            };
            server.Start();
            Console.WriteLine($"Connection service stand-in listening on 127.0.0.1:7215. {Usage}; end with Ctrl+D.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var request = Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (request == null)
                {
                    Console.WriteLine(Usage);
                }
                else if (!await service.SendAsync(new ServiceToSimulator { ShutdownRequest = request }))
                {
                    Console.WriteLine("No session open: the kernel has not connected.");
                }
            }

            await server.KillAsync();
        }

        private static ShutdownRequest Parse(string[] words)
        {
            if (words.Length == 0 || words[0] != "shutdown")
            {
                return null;
            }

            var request = new ShutdownRequest { Requester = Environment.UserName };
            for (var i = 1; i < words.Length; i++)
            {
                if (words[i] == "--force")
                {
                    request.IgnoreAccessRestriction = true;
                }
                else if (words[i] == "--new-version" && i + 1 < words.Length)
                {
                    request.NewVersion = words[++i];
                }
                else
                {
                    return null;
                }
            }

            return request;
        }
    }
}
