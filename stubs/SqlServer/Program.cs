// Stand-in for SQL Server: see TdsServer.cs. Usage: dotnet run --project stubs/SqlServer -- PORT DATABASE_FILE
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer PORT DATABASE_FILE");
                Environment.Exit(2);
            }
            // Serves only this machine, where SQL Server can listen on every interface.
            using (var server = new TdsServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + " with " + args[1]);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
