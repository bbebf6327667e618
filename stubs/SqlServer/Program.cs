// Stand-in for SQL Server, which cannot be had here: a console program that listens on 127.0.0.1
// at the port given first on its command line and keeps each database as a SQLite file in the
// folder given second.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT FOLDER");
                return 2;
            }
            using (TdsServer server = new TdsServer(args[1]))
            {
                server.Start(int.Parse(args[0]));
                Console.WriteLine("Listening on 127.0.0.1:{0}; databases in {1}", server.Port, args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
