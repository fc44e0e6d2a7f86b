// Part of the SQL Server stand-in (see Program.cs): one client connection, speaking TDS 7.4 as
// System.Data.SqlClient uses it (PRELOGIN, LOGIN7, SQLBatch and RPC).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Session
    {
        private const int PacketSize = 8000;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Databases _databases;
        private readonly string _user;
        private readonly string _password;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private SqliteConnection _conn;

        public Session(Databases databases, string user, string password, TcpClient client)
        {
            _databases = databases;
            _user = user;
            _password = password;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] data;
                while (Read(out type, out data))
                {
                    if (type == 0x12)
                    {
                        // PRELOGIN: only ENCRYPTION, answered "not supported".
                        Send(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                    }
                    else if (type == 0x10 && !Login(data))
                    {
                        return;
                    }
                    else if (type == 0x01 || type == 0x03)
                    {
                        Request(type == 0x03, data);
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                _conn?.Dispose();
                _client.Close();
            }
        }

        private bool Login(byte[] data)
        {
            var user = Text(data, 40);
            var password = Encoding.Unicode.GetString(Field(data, 44).Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray());
            var database = Text(data, 68);
            database = database.Length == 0 ? "master" : database;
            var answer = new MemoryStream();

            var exists = _databases.Exists(database);
            if (!user.Equals(_user, StringComparison.OrdinalIgnoreCase) || password != _password || !exists)
            {
                // A missing database is reported under error 18456 here too, where SQL Server
                // gives that message the number 4060.
                var message = exists
                    ? string.Format("Login failed for user '{0}'.", user)
                    : string.Format("Cannot open database \"{0}\" requested by the login. The login failed. Login failed for user '{1}'.", database, user);
                Error(answer, 18456, 14, message);
                Done(answer, 0xFD, 0x02, 0);
                Send(answer.ToArray());
                return false;
            }

            _conn = _databases.Connect(database);
            Token(answer, 0xE3, w => { w.WriteByte(7); w.WriteByte(5); w.Write(Collation); w.WriteByte(0); });
            Token(answer, 0xE3, w => { w.WriteByte(1); BVarchar(w, database); BVarchar(w, "master"); });
            Token(answer, 0xE3, w => { w.WriteByte(4); BVarchar(w, PacketSize.ToString()); BVarchar(w, "4096"); });
            Token(answer, 0xAD, w =>
            {
                w.WriteByte(0x01);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarchar(w, "SQL Server stand-in");
                w.Write(new byte[] { 16, 0, 0, 0 });
            });
            Done(answer, 0xFD, 0x00, 0);
            Send(answer.ToArray());
            return true;
        }

        /// <summary>
        /// A SQLBatch runs its text; an RPC runs sp_executesql's statement or a stored procedure's
        /// body, with the call's NVARCHAR parameters.
        /// </summary>
        private void Request(bool isRpc, byte[] data)
        {
            var answer = new MemoryStream();
            var at = BitConverter.ToInt32(data, 0);
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sql;
            try
            {
                if (!isRpc)
                {
                    sql = Encoding.Unicode.GetString(data, at, data.Length - at);
                }
                else
                {
                    int length = BitConverter.ToUInt16(data, at);
                    at += 2;
                    // A procedure sent by id (length 0xFFFF) is always taken as sp_executesql,
                    // whatever the id; SQL Server tells its well-known procedures apart by id.
                    string procedure = length == 0xFFFF ? null : Encoding.Unicode.GetString(data, at, length * 2);
                    at += (length == 0xFFFF ? 2 : length * 2) + 2;
                    var values = new List<KeyValuePair<string, string>>();
                    while (at < data.Length)
                    {
                        // Every parameter is read as NVARCHAR with a two-byte length, the only
                        // type handled here; SQL Server accepts every parameter type, and any
                        // other type throws off these offsets.
                        var name = Encoding.Unicode.GetString(data, at + 1, data[at] * 2);
                        // Name, status byte, type 0xE7, max length and collation, then the value.
                        at += 1 + data[at] * 2 + 1 + 1 + 2 + 5;
                        int size = BitConverter.ToUInt16(data, at);
                        at += 2;
                        values.Add(new KeyValuePair<string, string>(name, size == 0xFFFF ? null : Encoding.Unicode.GetString(data, at, size)));
                        at += size == 0xFFFF ? 0 : size;
                    }
                    var named = procedure == null ? values.Skip(2) : values;
                    foreach (var value in named)
                    {
                        parameters[value.Key] = value.Value;
                    }
                    sql = procedure == null ? values[0].Value : _databases.Procedure(_conn, procedure);
                    if (sql == null)
                    {
                        throw new SqlError(2812, string.Format("Could not find stored procedure '{0}'.", procedure));
                    }
                }

                int affected;
                foreach (var result in _databases.Execute(_conn, sql, parameters, out affected))
                {
                    Rows(answer, result);
                    Done(answer, isRpc ? (byte)0xFF : (byte)0xFD, 0x11, result.Rows.Count);
                }
                Done(answer, isRpc ? (byte)0xFE : (byte)0xFD, affected >= 0 ? (ushort)0x10 : (ushort)0x00, Math.Max(affected, 0));
            }
            catch (Exception ex)
            {
                // Result sets already built for the request are discarded, so the client gets only
                // the error; SQL Server sends the results that came before it.
                answer.SetLength(0);
                // Errors raised by SQLite keep SQLite's message text and get number 50000, not the
                // number SQL Server would give.
                Error(answer, (ex as SqlError)?.Number ?? 50000, 16, ex.Message);
                Done(answer, isRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
            Send(answer.ToArray());
        }

        /// <summary>
        /// COLMETADATA and ROW tokens: integers that fit as INTN(4), reals as FLTN(8), the rest
        /// (text and NULL) as NVARCHAR.
        /// </summary>
        private static void Rows(MemoryStream answer, ResultSet result)
        {
            // Each column's type is chosen from its values: an integer outside the int range, any
            // text, or an all-NULL column makes it NVARCHAR. SQL Server types columns from the
            // query, for example BIGINT for large integers.
            var types = Enumerable.Range(0, result.Names.Length).Select(i =>
            {
                var values = result.Rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
                if (values.Count == 0 || values.Any(v => !(v is double) && !(v is long l && l >= int.MinValue && l <= int.MaxValue)))
                {
                    return (byte)0xE7;
                }
                return values.Any(v => v is double) ? (byte)0x6D : (byte)0x26;
            }).ToArray();

            answer.WriteByte(0x81);
            UInt16(answer, result.Names.Length);
            for (var i = 0; i < types.Length; i++)
            {
                answer.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, types[i] });
                if (types[i] == 0xE7)
                {
                    UInt16(answer, 8000);
                    answer.Write(Collation);
                }
                else
                {
                    answer.WriteByte(types[i] == 0x26 ? (byte)4 : (byte)8);
                }
                BVarchar(answer, result.Names[i]);
            }

            foreach (var row in result.Rows)
            {
                answer.WriteByte(0xD1);
                for (var i = 0; i < types.Length; i++)
                {
                    if (types[i] == 0xE7)
                    {
                        var bytes = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        UInt16(answer, bytes == null ? 0xFFFF : bytes.Length);
                        answer.Write(bytes ?? new byte[0]);
                    }
                    else if (row[i] is DBNull)
                    {
                        answer.WriteByte(0);
                    }
                    else
                    {
                        var bytes = types[i] == 0x26 ? BitConverter.GetBytes((int)(long)row[i]) : BitConverter.GetBytes(Convert.ToDouble(row[i]));
                        answer.WriteByte((byte)bytes.Length);
                        answer.Write(bytes);
                    }
                }
            }
        }

        private static void Error(MemoryStream answer, int number, byte severity, string message)
        {
            Token(answer, 0xAA, w =>
            {
                w.Write(BitConverter.GetBytes(number));
                w.WriteByte(1);
                w.WriteByte(severity);
                UInt16(w, message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarchar(w, "SQL Server stand-in");
                BVarchar(w, "");
                w.Write(BitConverter.GetBytes(1));
            });
        }

        private static void Done(MemoryStream answer, byte token, ushort status, long count)
        {
            answer.WriteByte(token);
            UInt16(answer, status);
            UInt16(answer, 0);
            answer.Write(BitConverter.GetBytes(count));
        }

        /// <summary>
        /// A token with a UInt16 length before its body.
        /// </summary>
        private static void Token(MemoryStream answer, byte token, Action<MemoryStream> body)
        {
            var w = new MemoryStream();
            body(w);
            answer.WriteByte(token);
            UInt16(answer, (int)w.Length);
            answer.Write(w.ToArray());
        }

        private static void BVarchar(MemoryStream w, string text)
        {
            w.WriteByte((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void UInt16(MemoryStream w, int value)
        {
            w.Write(BitConverter.GetBytes((ushort)value));
        }

        private static byte[] Field(byte[] data, int at)
        {
            return data.Skip(BitConverter.ToUInt16(data, at)).Take(BitConverter.ToUInt16(data, at + 2) * 2).ToArray();
        }

        private static string Text(byte[] data, int at)
        {
            return Encoding.Unicode.GetString(Field(data, at));
        }

        /// <summary>
        /// One message: its packets joined until the one with status 0x01.
        /// </summary>
        private bool Read(out byte type, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (_stream.ReadAtLeast(header, 8, false) < 8)
                {
                    data = null;
                    return false;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            data = message.ToArray();
            return true;
        }

        private void Send(byte[] answer)
        {
            var at = 0;
            byte id = 1;
            do
            {
                var size = Math.Min(PacketSize - 8, answer.Length - at);
                var last = at + size == answer.Length;
                _stream.Write(new byte[] { 0x04, last ? (byte)0x01 : (byte)0x00, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                _stream.Write(answer, at, size);
                at += size;
            } while (at < answer.Length);
        }
    }
}
