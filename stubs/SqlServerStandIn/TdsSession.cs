// SQL Server stand-in (see Program.cs): one client connection, speaking TDS 7.4 (MS-TDS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        private const int SqlBatch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int ProcExecuteSql = 10;

        private readonly StandInServer server;
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly int spid;
        private int packetSize = 4096;
        private bool attentionAnswered;
        private SqlSession sql;

        public TdsSession(StandInServer server, TcpClient client, int spid)
        {
            this.server = server;
            this.client = client;
            this.stream = client.GetStream();
            this.spid = spid;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int type;
                    bool reset;
                    byte[] message = ReadMessage(out type, out reset);
                    if (message == null) break;
                    if (reset && sql != null) sql.Reset();
                    if (type != Attention) attentionAnswered = false;

                    switch (type)
                    {
                        case PreLogin: AnswerPreLogin(); break;
                        case Login7: AnswerLogin(message); break;
                        case SqlBatch: AnswerBatch(message); break;
                        case Rpc: AnswerRpc(message); break;
                        case TransactionManager: AnswerTransaction(message); break;
                        case Attention:
                            // a second attention right after an answered one is ignored
                            if (!attentionAnswered) Send(w => w.Done(0xFD, DoneAttention, 0, 0));
                            attentionAnswered = true;
                            break;
                        default: return;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                Close();
            }
        }

        public void Close()
        {
            if (sql != null) sql.Dispose();
            sql = null;
            client.Close();
        }

        private byte[] ReadMessage(out int type, out bool reset)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            reset = false;
            bool first = true;
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                int length = (header[2] << 8) | header[3];
                byte[] data = new byte[length - 8];
                if (!ReadFully(data, data.Length)) return null;
                body.Write(data, 0, data.Length);
                if (first)
                {
                    type = header[0];
                    reset = (header[1] & 0x18) != 0;
                    first = false;
                }
                if ((header[1] & 0x01) != 0) return body.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(Action<TdsWriter> build)
        {
            TdsWriter w = new TdsWriter();
            build(w);
            byte[] data = w.ToArray();
            int chunk = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + n >= data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        private void AnswerPreLogin()
        {
            Version v = server.Options.Version;
            // options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator
            byte[] data = { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build, 0, 0, 2, 0, 0 };
            int[] tokens = { 0, 1, 2, 3, 4 }, lengths = { 6, 1, 1, 0, 1 };
            Send(w =>
            {
                int offset = tokens.Length * 5 + 1;
                for (int i = 0; i < tokens.Length; i++)
                {
                    w.Byte(tokens[i]);
                    w.Byte(offset >> 8); w.Byte(offset);
                    w.Byte(0); w.Byte(lengths[i]);
                    offset += lengths[i];
                }
                w.Byte(0xFF);
                w.Bytes(data);
            });
        }

        private static string LoginText(byte[] m, int at)
        {
            int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2);
            return Encoding.Unicode.GetString(m, offset, length * 2);
        }

        private void AnswerLogin(byte[] m)
        {
            // Only the user name and database are read from LOGIN7; the password field is neither
            // read nor passed on, whereas SQL Server checks it for a SQL Server login.
            string user = LoginText(m, 40);
            string database = LoginText(m, 68);
            if (database.Length == 0) database = "master";

            try
            {
                sql = new SqlSession(server, user, database);
            }
            catch (Exception e)
            {
                Send(w => { w.Error(4060, e.Message, "STANDIN"); w.Done(0xFD, DoneError, 0, 0); });
                return;
            }

            Version v = server.Options.Version;
            // The packet size becomes 8000 whatever size the client asked for in LOGIN7, whereas
            // SQL Server answers with the size the client requested.
            packetSize = 8000;
            Send(w =>
            {
                w.Token(0xAD, t =>
                {
                    t.Byte(1);
                    t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    t.BVarChar("Microsoft SQL Server");
                    t.Byte(v.Major); t.Byte(v.Minor); t.Byte(v.Build >> 8); t.Byte(v.Build);
                });
                w.EnvChange(1, database, "master");
                w.EnvChange(7, TdsWriter.Collation, new byte[0]);
                w.EnvChange(4, "8000", "4096");
                w.Done(0xFD, 0, 0, 0);
            });
        }

        private static int SkipAllHeaders(byte[] m)
        {
            return BitConverter.ToInt32(m, 0);
        }

        private void AnswerBatch(byte[] m)
        {
            int start = SkipAllHeaders(m);
            string text = Encoding.Unicode.GetString(m, start, m.Length - start);
            Answer(new List<SqlParam>(), text, false, null);
        }

        private void AnswerRpc(byte[] m)
        {
            TdsReader r = new TdsReader(m, SkipAllHeaders(m));
            int nameLength = r.UShort();
            string procName = null;
            int procId = 0;
            if (nameLength == 0xFFFF) procId = r.UShort();
            else procName = r.Chars(nameLength);
            r.UShort(); // option flags

            List<SqlParam> parameters = new List<SqlParam>();
            while (!r.End && r.Peek() != 0xFF && r.Peek() != 0x80)
                parameters.Add(r.Parameter());

            if (procId == ProcExecuteSql || string.Equals(procName, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                string text = Convert.ToString(parameters[0].Value);
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
                Answer(parameters, text, true, null);
            }
            else
            {
                Answer(parameters, null, true, procName ?? ("#" + procId));
            }
        }

        /// <summary>Runs a batch (text) or a procedure (procName) and sends its results.</summary>
        private void Answer(List<SqlParam> parameters, string text, bool rpc, string procName)
        {
            List<StatementResult> results = new List<StatementResult>();
            SqlError error = null;
            int returnStatus = 0;
            try
            {
                if (procName != null) returnStatus = sql.ExecuteProcedure(procName, parameters, results);
                else sql.Execute(text, parameters, results);
            }
            catch (SqlError e) { error = e; }
            catch (Exception e) { error = new SqlError(50000, e.Message); }

            int doneToken = rpc ? 0xFF : 0xFD;
            Send(w =>
            {
                for (int i = 0; i < results.Count; i++)
                {
                    StatementResult s = results[i];
                    if (s.Columns != null)
                    {
                        w.ColumnMetadata(s.Columns);
                        foreach (object[] row in s.Rows) w.Row(s.Columns, row);
                    }
                    bool last = !rpc && error == null && i == results.Count - 1;
                    w.Done(doneToken, (last ? 0 : DoneMore) | (s.HasCount ? DoneCount : 0), s.Command, s.Count);
                }

                if (error != null)
                {
                    w.Error(error.Number, error.Message, "STANDIN");
                    if (!rpc) w.Done(0xFD, DoneError, 0, 0);
                }
                else if (!rpc && results.Count == 0)
                {
                    w.Done(0xFD, 0, 0, 0);
                }

                if (rpc)
                {
                    if (error == null)
                    {
                        w.Byte(0x79); w.Int(returnStatus);
                        for (int i = 0; i < parameters.Count; i++)
                        {
                            SqlParam p = parameters[i];
                            if (!p.Output) continue;
                            w.Byte(0xAC);
                            w.UShort(i);
                            w.BVarChar(p.Name);
                            w.Byte(1);
                            w.Int(0);
                            w.UShort(0x0001);
                            w.TypeInfo(p.Kind);
                            w.Value(p.Kind, sql.OutputValue(p));
                        }
                    }
                    w.Done(0xFE, error != null ? DoneError : 0, 0, 0);
                }
            });
        }

        private void AnswerTransaction(byte[] m)
        {
            int request = BitConverter.ToUInt16(m, SkipAllHeaders(m));
            try
            {
                switch (request)
                {
                    case 5:
                        byte[] descriptor = sql.Begin();
                        Send(w => { w.EnvChange(8, descriptor, new byte[0]); w.Done(0xFD, 0, 0, 0); });
                        break;
                    case 7:
                    case 8:
                        byte[] old = sql.End(request == 7);
                        Send(w => { w.EnvChange(request == 7 ? 9 : 10, new byte[0], old); w.Done(0xFD, 0, 0, 0); });
                        break;
                    default:
                        // Other requests, such as saving a savepoint or promoting to a distributed
                        // transaction, get a plain DONE and change nothing, whereas SQL Server
                        // carries them out.
                        Send(w => w.Done(0xFD, 0, 0, 0));
                        break;
                }
            }
            catch (Exception e)
            {
                Send(w => { w.Error(3902, e.Message, "STANDIN"); w.Done(0xFD, DoneError, 0, 0); });
            }
        }
    }
}
