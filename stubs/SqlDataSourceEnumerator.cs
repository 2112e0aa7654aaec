// Stand-in for System.Data.Sql.SqlDataSourceEnumerator, which System.Data.SqlClient lacks on this
// platform. It asks the SQL Server browser on this machine (127.0.0.1, UDP 1434) with an SSRP
// CLNT_UCAST_EX request and lists the instances that answer. Only the members the library calls.
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.Data.Sql
{
    /// <summary>
    /// Lists the SQL Server instances that answer on this machine.
    /// </summary>
    public sealed class SqlDataSourceEnumerator
    {
        private const int BrowserPort = 1434;
        private const byte ClntUcastEx = 0x03;
        private const byte SvrResp = 0x05;

        private static readonly SqlDataSourceEnumerator instance = new SqlDataSourceEnumerator();

        private SqlDataSourceEnumerator() { }

        public static SqlDataSourceEnumerator Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// One row per instance: ServerName, InstanceName, IsClustered, Version.
        /// </summary>
        public DataTable GetDataSources()
        {
            DataTable table = new DataTable("SqlDataSources");
            table.Locale = System.Globalization.CultureInfo.InvariantCulture;
            table.Columns.Add("ServerName", typeof(string));
            table.Columns.Add("InstanceName", typeof(string));
            table.Columns.Add("IsClustered", typeof(string));
            table.Columns.Add("Version", typeof(string));

            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 1000;
                try
                {
                    udp.Send(new byte[] { ClntUcastEx }, 1, new IPEndPoint(IPAddress.Loopback, BrowserPort));
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] answer = udp.Receive(ref from);
                        if (answer.Length < 3 || answer[0] != SvrResp) continue;

                        int size = Math.Min(answer[1] | (answer[2] << 8), answer.Length - 3);
                        AddInstances(table, Encoding.ASCII.GetString(answer, 3, size));
                    }
                }
                catch (SocketException)
                {
                    // timeout: no more answers (or no browser on this machine)
                }
            }

            return table;
        }

        /// <summary>
        /// The answer holds "name;value;" pairs per instance, each instance closed by ";;".
        /// </summary>
        private static void AddInstances(DataTable table, string text)
        {
            foreach (string item in text.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split(';');
                DataRow row = table.NewRow();
                for (int i = 0; i + 1 < parts.Length; i += 2)
                {
                    if (table.Columns.Contains(parts[i]))
                        row[parts[i]] = parts[i + 1];
                }
                table.Rows.Add(row);
            }
        }
    }
}
