// Stand-in for SQL Server (see TdsServer.cs): serves a SQLite database file over TDS on 127.0.0.1.
// Usage: SqlServer <port> <database file> [<schema .sql file, run once when the database is new>]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database file> [<schema.sql>]");
                return 2;
            }
            TdsServer server = new TdsServer(args[1], args.Length > 2 ? args[2] : null);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ", database " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
