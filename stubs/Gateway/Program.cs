// Stand-in for the signing gateway server, used by the tests and the example.
// Runs it standalone: dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:5123
using System;
using System.Threading.Tasks;

namespace Security.Stubs.Gateway
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var url = "http://127.0.0.1:0";
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
                else if (args[i].StartsWith("--urls=", StringComparison.Ordinal)) url = args[i].Substring("--urls=".Length);
            }
            try
            {
                await using var server = await GatewayServer.StartAsync(url);
                Console.WriteLine($"Gateway stand-in listening on {server.Address}");
                await server.WaitForShutdownAsync();
                return 0;
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
        }
    }
}
