// SQL Server stand-in (see Program.cs): the TCP listener and its settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class StandInOptions
    {
        public int Port = 1433;
        public string DataFolder = "data";
        public string[] Owners = { "sa" };
        /// <summary>Version reported at login and by SERVERPROPERTY('productversion').</summary>
        public Version Version = new Version(9, 0, 1399, 6);
    }

    /// <summary>
    /// Accepts TDS connections on 127.0.0.1, one session thread per connection.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly StandInOptions options;
        private TcpListener listener;
        private readonly List<TdsSession> sessions = new List<TdsSession>();
        private int nextSpid = 51;

        public StandInServer(StandInOptions options)
        {
            this.options = options;
        }

        public StandInOptions Options { get { return options; } }

        public int Port { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(options.DataFolder);
            listener = new TcpListener(IPAddress.Loopback, options.Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }

                client.NoDelay = true;
                TdsSession session = new TdsSession(this, client, Interlocked.Increment(ref nextSpid));
                lock (sessions) sessions.Add(session);
                new Thread(() =>
                {
                    session.Run();
                    lock (sessions) sessions.Remove(session);
                }) { IsBackground = true, Name = "tds-session" }.Start();
            }
        }

        /// <summary>File of a database; the name may hold letters, digits, '_', '-' and '.'.</summary>
        internal string DatabaseFile(string name)
        {
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.')
                    throw new SqlError(911, "Database '" + name + "' does not exist.");
            }
            return Path.Combine(options.DataFolder, name + ".db");
        }

        public void Dispose()
        {
            if (listener != null) listener.Stop();
            lock (sessions)
            {
                foreach (TdsSession s in sessions) s.Close();
            }
        }
    }

    /// <summary>An error sent to the client as a TDS ERROR token.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }
}
