// Stand-in for the Kactus application server: starts the service KNmCsmamWCF on 127.0.0.1.
// dotnet run --project stubs/KNmCsmamWCF -- [port] [user] [password] [idleSeconds]
using System;
using System.Threading;

namespace KNmCsmamWCF
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Servidor servidor = new Servidor(args.Length > 0 ? int.Parse(args[0]) : 8523,
                args.Length > 1 ? args[1] : "admin", args.Length > 2 ? args[2] : "admin",
                args.Length > 3 ? int.Parse(args[3]) : 600);
            Console.WriteLine("net.tcp://127.0.0.1:" + servidor.Puerto + "/KNmCsmamWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
