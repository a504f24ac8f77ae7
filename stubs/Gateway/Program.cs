// Stand-in for the game's gateway server: dotnet run --project stubs/Gateway -- PORT
using System;
using System.Threading;

namespace GatewayStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var gateway = new Gateway(int.Parse(args[0]));
            Console.WriteLine("gateway stand-in listening on 127.0.0.1:" + gateway.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
