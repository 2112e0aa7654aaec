// SQL Server stand-in: a TDS listener on 127.0.0.1 that runs the library's T-SQL on SQLite.
// SQL Server cannot run here; this plain stand-in lets the library's code run unchanged over the
// real System.Data.SqlClient. It is not SQL Server and implements only what the library's SQL uses.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// --port (default 1433), --data (folder of database files), --owner (logins owning the databases, default sa),
        /// --instance (instance name the browser on UDP 1434 answers for, default STANDIN).
        /// </summary>
        public static int Main(string[] args)
        {
            StandInOptions options = new StandInOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(args[i + 1]); break;
                    case "--data": options.DataFolder = args[i + 1]; break;
                    case "--owner": options.Owners = args[i + 1].Split(','); break;
                    case "--instance": options.Instance = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown setting " + args[i]); return 2;
                }
            }

            using (StandInServer server = new StandInServer(options))
            {
                server.Start();
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", data in " + options.DataFolder);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
