// Stands in for the host's SQL Server. A TDS 7.4 server on 127.0.0.1 that Mono's System.Data.SqlClient
// logs into (any SQL login, no encryption); it runs SQL batches and sp_executesql calls through TSql,
// which keeps the tables in a SQLite file (Mono.Data.Sqlite, the system libsqlite3).
//   mono SqlServer.exe --port <port> --db <sqlite file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 0;
            string file = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--db") file = args[i + 1];
            }
            if (port == 0 || file == null)
            {
                Console.Error.WriteLine("usage: SqlServer.exe --port <port> --db <sqlite file>");
                Environment.Exit(2);
            }
            var db = new SqliteConnection("Data Source=" + file);
            db.Open();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                // Each session has its own thread, but all share one SQLite connection that
                // TSql.Run locks, so requests from different clients run one at a time rather than
                // side by side as on SQL Server.
                new Thread(() => new Session(client, db).Run()) { IsBackground = true }.Start();
            }
        }
    }

    // One client connection: TDS packets in, token streams out.
    sealed class Session
    {
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

        readonly TcpClient _client;
        readonly Stream _net;
        readonly TSql _sql;
        int _packetSize = 4096;
        W _w;
        byte _doneToken;

        public Session(TcpClient client, SqliteConnection db)
        {
            _client = client;
            _net = client.GetStream();
            _sql = new TSql(db) { OnRows = Rows, OnCount = (cmd, n) => _w.Done(_doneToken, 0x11, cmd, n) };
        }

        public void Run()
        {
            try
            {
                using (_client)
                    while (true)
                    {
                        byte type, status;
                        var m = Read(out type, out status);
                        if (m == null) return;
                        Handle(type, status, m);
                    }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
        }

        void Handle(byte type, byte status, byte[] m)
        {
            _w = new W();
            switch (type)
            {
                case 0x12: PreLogin(); break;
                case 0x10: Login(m); return;
                case 0x01: case 0x03: Request(type == 0x03, status, m); break;
                case 0x06: _w.Done(0xFD, 0x20, 0, 0); break;   // attention: the request already ran to its end
                // Other packet types, such as bulk load or transaction manager requests, get error
                // 50000 here, while SQL Server serves them.
                default:
                    _w.Error(50000, "Request type " + type + " is not supported here.");
                    _w.Done(0xFD, 0x02, 0, 0);
                    break;
            }
            Send(_w.ToArray());
        }

        /// <summary>
        /// ENCRYPTION is answered as not supported, so login and all later traffic go in clear
        /// text, and a client that demands encryption cannot connect, whereas SQL Server would
        /// negotiate TLS.
        /// </summary>
        void PreLogin()
        {
            // VERSION 16.0, ENCRYPTION = NOT_SUP, INSTOPT = 0, THREADID, MARS = off
            var opts = new[] { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++)
            {
                _w.Write((byte)i);
                _w.Write((byte)(off >> 8)); _w.Write((byte)off);
                _w.Write((byte)0); _w.Write((byte)opts[i].Length);
                off += opts[i].Length;
            }
            _w.Write((byte)0xFF);
            foreach (var o in opts) _w.Write(o);
        }

        /// <summary>
        /// Any login is taken: user name and password are neither read nor checked, unlike SQL
        /// Server, which rejects unknown logins; only the database name and the requested packet
        /// size are used.
        /// </summary>
        void Login(byte[] m)
        {
            int size = BitConverter.ToInt32(m, 8);
            int ib = BitConverter.ToUInt16(m, 68), cch = BitConverter.ToUInt16(m, 70);
            _sql.DbName = cch == 0 ? "master" : Encoding.Unicode.GetString(m, ib, cch * 2);
            size = Math.Max(512, Math.Min(32767, size == 0 ? 4096 : size));
            _w.Env(1, _sql.DbName, "master");
            _w.Write((byte)0xE3); _w.Write((ushort)8); _w.Write((byte)7);
            _w.Write((byte)5); _w.Write(Collation); _w.Write((byte)0);
            _w.Env(2, "us_english", "");
            const string prog = "Microsoft SQL Server";
            _w.Write((byte)0xAD); _w.Write((ushort)(10 + prog.Length * 2));
            _w.Write((byte)1);
            _w.Write(new byte[] { 0x74, 0, 0, 4 });   // TDS 7.4
            _w.BVar(prog);
            _w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
            _w.Env(4, size.ToString(CultureInfo.InvariantCulture), "4096");
            _w.Done(0xFD, 0, 0, 0);
            Send(_w.ToArray());
            _packetSize = size;
        }

        // A SQL batch (text) or an RPC (sp_executesql with its parameters).
        void Request(bool rpc, byte status, byte[] m)
        {
            _doneToken = rpc ? (byte)0xFF : (byte)0xFD;
            if ((status & 0x08) != 0)   // RESETCONNECTION: a pooled connection handed out again
            {
                _w.Write((byte)0xE3); _w.Write((ushort)3); _w.Write((byte)18); _w.Write((byte)0); _w.Write((byte)0);
            }
            bool failed = false;
            try
            {
                var r = new BinaryReader(new MemoryStream(m));
                r.ReadBytes(r.ReadInt32() - 4);   // ALL_HEADERS
                if (!rpc)
                    _sql.Run(Encoding.Unicode.GetString(m, (int)r.BaseStream.Position, m.Length - (int)r.BaseStream.Position), null);
                else
                {
                    int n = r.ReadUInt16();
                    string proc = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "#proc") : Encoding.Unicode.GetString(r.ReadBytes(n * 2));
                    r.ReadUInt16();   // option flags
                    // Only sp_executesql is served; every other procedure, named or sent by id
                    // (sp_prepare, sp_execute and the rest), fails with 2812, where SQL Server
                    // would run it.
                    if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
                    var values = new List<object>();
                    var pars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    while (r.BaseStream.Position < m.Length && m[r.BaseStream.Position] != 0xFF && m[r.BaseStream.Position] != 0x80)
                    {
                        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        r.ReadByte();   // status flags
                        var v = Value(r);
                        if (values.Count >= 2) pars[name.StartsWith("@") ? name : "@" + name] = v;
                        values.Add(v);
                    }
                    _sql.Run(Convert.ToString(values[0]), pars);
                }
            }
            catch (Exception ex)
            {
                failed = true;
                var e = ex as SqlError;
                if (e == null) Console.Error.WriteLine(ex);
                _w.Error(e != null ? e.Number : 50000, ex.Message);
            }
            if (rpc)
            {
                _w.Write((byte)0x79); _w.Write(0);
                _w.Done(0xFE, (ushort)(failed ? 0x02 : 0), 0, 0);
            }
            else _w.Done(0xFD, (ushort)(failed ? 0x02 : 0), 0, 0);
        }

        // One RPC parameter: TYPE_INFO, then its value.
        static object Value(BinaryReader r)
        {
            byte t = r.ReadByte();
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:   // INTN, BITN, FLTN, DATETIMN
                {
                    r.ReadByte();
                    int len = r.ReadByte();
                    if (len == 0) return null;
                    var b = r.ReadBytes(len);
                    if (t == 0x26) return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                    if (t == 0x68) return b[0] != 0;
                    if (t == 0x6D) return len == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    if (len == 4) return Epoch1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return Epoch1900.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF:   // (n)(var)char
                {
                    int max = r.ReadUInt16();
                    r.ReadBytes(5);   // collation
                    byte[] b;
                    if (max == 0xFFFF)
                    {
                        ulong total = r.ReadUInt64();
                        if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (uint c; (c = r.ReadUInt32()) != 0; ) ms.Write(r.ReadBytes((int)c), 0, (int)c);
                        b = ms.ToArray();
                    }
                    else
                    {
                        int len = r.ReadUInt16();
                        if (len == 0xFFFF) return null;
                        b = r.ReadBytes(len);
                    }
                    return t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(1252).GetString(b);
                }
                // Only integer, bit, float, datetime and (n)(var)char parameters are read;
                // decimal, money, date, datetime2, uniqueidentifier, binary and other types fail
                // here, though SQL Server accepts them.
                default:
                    throw new SqlError(50000, "Parameter type 0x" + t.ToString("X2") + " is not supported here.");
            }
        }

        // A result set: COLMETADATA typed from the columns' declared types (or from the values of
        // computed columns), the ROWs, and a DONE with the row count.
        void Rows(string[] names, string[] decls, List<object[]> rows)
        {
            int n = names.Length;
            var w = new W();   // written whole, so that a value that fails leaves no half result set
            var kinds = new char[n];
            var sizes = new int[n];
            for (int i = 0; i < n; i++) kinds[i] = Kind(decls[i], rows, i, out sizes[i]);
            w.Write((byte)0x81); w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.Write(0); w.Write((ushort)1);   // user type, flags: nullable
                // Columns go out only as int, bigint, bit, datetime, float or nvarchar, so decimal
                // and money columns reach the client as double and time columns as DateTime, where
                // SQL Server sends decimal and TimeSpan.
                switch (kinds[i])
                {
                    case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
                    case 'l': w.Write((byte)0x26); w.Write((byte)8); break;
                    case 'b': w.Write((byte)0x68); w.Write((byte)1); break;
                    case 'd': w.Write((byte)0x6F); w.Write((byte)8); break;
                    case 'f': w.Write((byte)0x6D); w.Write((byte)8); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)(kinds[i] == 's' ? sizes[i] : 0xFFFF)); w.Write(Collation); break;
                }
                w.BVar(names[i].Length > 128 ? "" : names[i]);
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++) Cell(w, kinds[i], row[i]);
            }
            w.Done(_doneToken, 0x11, 0xC1, rows.Count);
            _w.Write(w.ToArray());
        }

        static char Kind(string decl, List<object[]> rows, int col, out int size)
        {
            size = 0;
            var d = (decl ?? "").ToLowerInvariant();
            if (d.Contains("char") || d.Contains("text"))
            {
                int a = d.IndexOf('('), len;
                if (a < 0 || !int.TryParse(d.Substring(a + 1).TrimEnd(')'), out len) || len <= 0 || len > 4000) return 'm';
                size = len * 2;
                foreach (var row in rows)
                    if (row[col] is string && ((string)row[col]).Length > len) return 'm';
                return 's';
            }
            if (d.StartsWith("bit")) return 'b';
            if (d.Contains("bigint")) return 'l';
            if (d.Contains("int")) return 'i';
            if (d.Contains("date") || d.Contains("time")) return 'd';
            if (d.Contains("float") || d.Contains("real") || d.Contains("double") || d.Contains("dec") || d.Contains("numeric") || d.Contains("money")) return 'f';
            // a computed column: typed by its values (GETDATE() and the like give dates as text)
            char k = 'i';
            DateTime date;
            foreach (var row in rows)
            {
                var v = row[col];
                if (v == null || v is DBNull) continue;
                if (v is string && DateTime.TryParseExact((string)v, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) k = 'd';
                else if (v is string) return 'm';
                else if (v is bool) k = 'b';
                else if (v is DateTime) k = 'd';
                else if (v is double || v is float || v is decimal) k = 'f';
                else if (Convert.ToInt64(v) > int.MaxValue || Convert.ToInt64(v) < int.MinValue) k = 'l';
            }
            return k;
        }

        static void Cell(W w, char kind, object v)
        {
            bool nul = v == null || v is DBNull;
            switch (kind)
            {
                case 'i': case 'l':
                    if (nul) { w.Write((byte)0); break; }
                    if (kind == 'i') { w.Write((byte)4); w.Write((int)Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
                    else { w.Write((byte)8); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
                    break;
                case 'b':
                    if (nul) { w.Write((byte)0); break; }
                    w.Write((byte)1);
                    w.Write((byte)(v is string ? ((string)v == "0" || ((string)v).Equals("false", StringComparison.OrdinalIgnoreCase) ? 0 : 1) : Convert.ToBoolean(v) ? 1 : 0));
                    break;
                case 'f':
                    if (nul) { w.Write((byte)0); break; }
                    w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                    break;
                case 'd':
                    if (nul) { w.Write((byte)0); break; }
                    var dt = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((dt.Date - Epoch1900).Days);
                    w.Write((uint)Math.Min(25919999, Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)));
                    break;
                default:
                    var b = nul ? null : Encoding.Unicode.GetBytes(v is DateTime ? TSql.D((DateTime)v) : Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (kind == 's')
                    {
                        w.Write((ushort)(nul ? 0xFFFF : b.Length));
                        if (!nul) w.Write(b);
                    }
                    else if (nul) w.Write(ulong.MaxValue);
                    else
                    {
                        w.Write((ulong)b.Length);
                        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                        w.Write(0);
                    }
                    break;
            }
        }

        byte[] Read(out byte type, out byte status)
        {
            var ms = new MemoryStream();
            var h = new byte[8];
            type = status = 0;
            do
            {
                if (!Fill(h)) return null;
                type = h[0];
                status |= h[1];
                var b = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(b)) return null;
                ms.Write(b, 0, b.Length);
            } while ((h[1] & 1) == 0);
            return ms.ToArray();
        }

        bool Fill(byte[] b)
        {
            for (int got = 0, n; got < b.Length; got += n)
                if ((n = _net.Read(b, got, b.Length - got)) <= 0) return false;
            return true;
        }

        // A reply (tabular result, type 4), cut into packets of the agreed size.
        void Send(byte[] data)
        {
            int max = _packetSize - 8, id = 1, pos = 0;
            do
            {
                int len = Math.Min(max, data.Length - pos);
                bool last = pos + len >= data.Length;
                var h = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, (byte)id++, 0 };
                _net.Write(h, 0, 8);
                _net.Write(data, pos, len);
                pos += len;
            } while (pos < data.Length);
            _net.Flush();
        }

        // Token stream writer (little-endian), with the TDS string forms and common tokens.
        sealed class W : BinaryWriter
        {
            public W() : base(new MemoryStream()) { }
            public byte[] ToArray() { return ((MemoryStream)OutStream).ToArray(); }
            public void BVar(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
            public void Env(byte type, string nv, string ov)
            {
                Write((byte)0xE3); Write((ushort)(3 + 2 * (nv.Length + ov.Length)));
                Write(type); BVar(nv); BVar(ov);
            }
            public void Done(byte token, ushort status, ushort cmd, long count)
            {
                Write(token); Write(status); Write(cmd); Write(count);
            }
            public void Error(int number, string msg)
            {
                if (msg.Length > 2000) msg = msg.Substring(0, 2000);
                string server = Environment.MachineName;
                Write((byte)0xAA); Write((ushort)(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + 4));
                Write(number); Write((byte)1); Write((byte)16);
                Write((ushort)msg.Length); Write(Encoding.Unicode.GetBytes(msg));
                BVar(server); BVar("");
                Write(1);
            }
        }
    }
}
