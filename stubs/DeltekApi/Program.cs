// Starts the Deltek API replacement server: DeltekApi <port> <data file>
using System;
using System.Threading;

namespace DeltekApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: DeltekApi <port> <data file>");
                return 2;
            }

            using (var server = new DeltekApiServer(DeltekApiServer.LoadData(args[1]), port))
            {
                server.Start();
                Console.WriteLine($"Deltek API replacement listening on {server.BaseUrl}; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
