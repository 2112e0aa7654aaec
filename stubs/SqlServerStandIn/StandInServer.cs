// SQL Server stand-in (see Program.cs): the TCP listener and its settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class StandInOptions
    {
        public int Port = 1433;
        public string DataFolder = "data";
        public string[] Owners = { "sa" };
        /// <summary>Instance name the SQL Server browser answer (UDP 1434) gives.</summary>
        public string Instance = "STANDIN";
        /// <summary>Version reported at login and by SERVERPROPERTY('productversion').</summary>
        public Version Version = new Version(9, 0, 1399, 6);

        /// <summary>The version as SQL Server writes it, e.g. 9.00.1399.06.</summary>
        public string VersionText
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}.{1:00}.{2}.{3:00}", Version.Major, Version.Minor, Version.Build, Version.Revision); }
        }
    }

    /// <summary>
    /// Accepts TDS connections on 127.0.0.1, one session thread per connection.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly StandInOptions options;
        private const int BrowserPort = 1434;
        private TcpListener listener;
        private UdpClient browser;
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

            try
            {
                browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, BrowserPort));
                new Thread(BrowserLoop) { IsBackground = true, Name = "ssrp" }.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("SQL Server browser (UDP " + BrowserPort + ") not answered: " + e.Message);
            }
        }

        /// <summary>
        /// SSRP (MC-SQLR): CLNT_BCAST_EX/CLNT_UCAST_EX list this instance, CLNT_UCAST_INST answers for
        /// its instance name; the answer is SVR_RESP with server, instance, version and TCP port.
        /// </summary>
        private void BrowserLoop()
        {
            string answer = "ServerName;" + Environment.MachineName + ";InstanceName;" + options.Instance + ";IsClustered;No;Version;"
                + options.VersionText + ";tcp;" + Port + ";;";
            byte[] data = Encoding.ASCII.GetBytes(answer);
            byte[] response = new byte[data.Length + 3];
            response[0] = 0x05;
            response[1] = (byte)data.Length;
            response[2] = (byte)(data.Length >> 8);
            Buffer.BlockCopy(data, 0, response, 3, data.Length);

            while (true)
            {
                IPEndPoint from = null;
                byte[] request;
                try { request = browser.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (request.Length == 0) continue;

                bool listAll = request[0] == 0x02 || request[0] == 0x03;
                bool mine = request[0] == 0x04 && string.Equals(Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0'), options.Instance, StringComparison.OrdinalIgnoreCase);
                if (listAll || mine) browser.Send(response, response.Length, from);
            }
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
                // Any other character, a space for one, gives error 911 as if the database were
                // missing, although SQL Server accepts such names when they are delimited.
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.')
                    throw new SqlError(911, "Database '" + name + "' does not exist.");
            }
            return Path.Combine(options.DataFolder, name + ".db");
        }

        public void Dispose()
        {
            if (listener != null) listener.Stop();
            if (browser != null) browser.Close();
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
