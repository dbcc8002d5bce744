// Console start of the stand-in servers: Server.exe [PORT] [DATA FOLDER]; runs until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace Stubs.Server
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var server = new StubServer(port, data);
            server.Start();
            Console.WriteLine($"Stand-in servers listening on {server.BaseUrl}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
