// Stands in for the SyleRio web service: started with --urls http://127.0.0.1:<port>.
using Microsoft.Extensions.Hosting;

namespace SyleRioServer
{
    public static class ServerProgram
    {
        public static void Main(string[] args)
        {
            ServerHost.Start(args).App.WaitForShutdown();
        }
    }
}
