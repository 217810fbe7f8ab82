// Part of the SQL Server stand-in (see Program.cs): one client connection, speaking TDS 7.4.
// PRELOGIN is answered without encryption, any LOGIN7 is accepted; SQL batches, RPC calls
// (sp_executesql and stored procedures with output parameters) and transaction requests run
// against the connection's SQLite database, and results go back typed from their values.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public class TdsSession
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// Every transaction gets this same descriptor, whereas SQL Server gives each transaction
        /// its own.
        /// </summary>
        private static readonly byte[] TransactionId = { 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Databases databases;
        private SqliteConnection database;
        private int packetSize = 4096;

        public TdsSession(TcpClient client, Databases databases)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.databases = databases;
        }

        private class Parameter
        {
            public string Name;
            public bool Output;
            public object Value;
        }

        public void Run()
        {
            try
            {
                byte type;
                for (byte[] message = this.Receive(out type); message != null; message = this.Receive(out type))
                {
                    MemoryStream response = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(response, Encoding.Unicode);
                    if (type == 0x12)
                    {
                        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        // Any user name and password are accepted without a check, whereas SQL
                        // Server checks them and refuses a failed login.
                        this.Login(w, message);
                    }
                    else if (type == 0x01)
                    {
                        this.Run(w, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new List<Parameter>(), Done);
                    }
                    else if (type == 0x03)
                    {
                        this.Rpc(w, message);
                    }
                    else if (type == 0x0E)
                    {
                        this.Transaction(w, BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0)));
                    }
                    // A message of any other type, an attention among them, gets an empty reply,
                    // whereas SQL Server answers an attention with a done token that acknowledges
                    // it.
                    this.Send(response.ToArray());
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException))
                {
                    Console.WriteLine(ex);
                }
            }
            finally
            {
                this.client.Close();
                if (this.database != null)
                {
                    this.database.Dispose();
                }
            }
        }

        private byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!this.ReadExactly(header))
                {
                    return null;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                this.ReadExactly(data);
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = this.stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int chunk = this.packetSize - 8;
            byte packet = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += chunk, packet++)
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 52, packet, 0 };
                this.stream.Write(header, 0, 8);
                this.stream.Write(payload, offset, length);
            }
        }

        private void Login(BinaryWriter w, byte[] login)
        {
            this.packetSize = BitConverter.ToInt32(login, 8);
            string name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            this.database = this.databases.Open(name.Length > 0 ? name : "master");
            WriteToken(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                WriteBVarChar(t, "Microsoft SQL Server");
                t.Write(new byte[] { 11, 0, 0, 0 });
            });
            WriteToken(w, 0xE3, t =>
            {
                t.Write((byte)1);
                WriteBVarChar(t, name);
                WriteBVarChar(t, "master");
            });
            WriteToken(w, 0xE3, t =>
            {
                t.Write((byte)4);
                WriteBVarChar(t, this.packetSize.ToString());
                WriteBVarChar(t, "4096");
            });
            WriteToken(w, 0xE3, t =>
            {
                t.Write((byte)7);
                t.Write((byte)Collation.Length);
                t.Write(Collation);
                t.Write((byte)0);
            });
            WriteDone(w, Done, 0, 0);
        }

        private void Transaction(BinaryWriter w, ushort request)
        {
            // Only requests 5 and 7 are told apart; every other request is run as a ROLLBACK,
            // whereas SQL Server acts on each kind of request.
            if (this.Run(w, request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", new List<Parameter>(), 0) == null)
            {
                return;
            }
            WriteToken(w, 0xE3, t =>
            {
                t.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                t.Write((byte)(request == 5 ? 8 : 0));
                t.Write(request == 5 ? TransactionId : new byte[0]);
                t.Write((byte)(request == 5 ? 0 : 8));
                t.Write(request == 5 ? new byte[0] : TransactionId);
            });
            WriteDone(w, Done, 0, 0);
        }

        private void Rpc(BinaryWriter w, byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, pos);
            string procedure = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(message, pos + 2) : Encoding.Unicode.GetString(message, pos + 2, nameLength * 2);
            pos += (nameLength == 0xFFFF ? 4 : 2 + (nameLength * 2)) + 2;
            List<Parameter> parameters = new List<Parameter>();
            while (pos < message.Length && message[pos] != 0xFF && message[pos] != 0x80)
            {
                parameters.Add(ReadParameter(message, ref pos));
            }
            if (procedure == "#10")
            {
                // sp_executesql: the statement, the declaration of its parameters, then their values.
                if (this.Run(w, (string)parameters[0].Value, parameters.Skip(2).ToList(), DoneInProc) == null)
                {
                    return;
                }
                w.Write((byte)0x79);
                w.Write(0);
                WriteDone(w, DoneProc, 0, 0);
                return;
            }
            string body = this.databases.Procedure(procedure);
            if (body == null)
            {
                WriteError(w, 2812, string.Format("Could not find stored procedure '{0}'.", procedure));
                WriteDone(w, DoneProc, 0x02, 0);
                return;
            }
            // The procedure's body runs as one SELECT whose rows are never sent, and its output
            // values come from the first row's like-named columns, whereas SQL Server runs each
            // statement of the procedure and sends its results.
            object[] outputs = this.Run(w, body, parameters, -1);
            if (outputs == null)
            {
                return;
            }
            w.Write((byte)0x79);
            w.Write(0);
            for (int i = 0, j = 0; i < parameters.Count; i++)
            {
                if (parameters[i].Output)
                {
                    object value = outputs[j++];
                    w.Write((byte)0xAC);
                    w.Write((ushort)i);
                    WriteBVarChar(w, parameters[i].Name);
                    w.Write((byte)1);
                    w.Write(0);
                    w.Write((ushort)0x0001);
                    char kind = Kind(value);
                    WriteTypeInfo(w, kind);
                    WriteValue(w, kind, value);
                }
            }
            WriteDone(w, DoneProc, 0, 0);
        }

        // Runs the statement against SQLite and writes its results, each closed by a done token (none when done is 0;
        // when done is -1 the results are not written and the first row's output columns come back, in parameter order).
        // Returns null when it failed and the error was written.
        private object[] Run(BinaryWriter w, string sql, List<Parameter> parameters, int done)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(Databases.Translate(sql), this.database))
                {
                    foreach (Parameter parameter in parameters.Where(p => Regex.IsMatch(command.CommandText, Regex.Escape(p.Name) + @"\b", RegexOptions.IgnoreCase)))
                    {
                        command.Parameters.Add(new SqliteParameter(parameter.Name, parameter.Value));
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (done == -1)
                        {
                            bool found = reader.Read();
                            return parameters.Where(p => p.Output).Select(p => Column(reader, p.Name)).Select(i => found && i >= 0 ? reader.GetValue(i) : DBNull.Value).ToArray();
                        }
                        bool more;
                        do
                        {
                            bool rows = reader.FieldCount > 0;
                            long count = rows ? this.WriteRows(w, reader) : Math.Max(reader.RecordsAffected, 0);
                            more = reader.NextResult();
                            if (done != 0)
                            {
                                WriteDone(w, (byte)done, (ushort)(0x10 | (more ? 0x01 : 0)), count, rows ? (ushort)0xC1 : (ushort)0xC5);
                            }
                        }
                        while (more);
                        return new object[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure goes back as error 50000 with the SQLite message, whereas SQL
                // Server gives each kind of error its own number.
                WriteError(w, 50000, ex.Message);
                WriteDone(w, done == Done || done == 0 ? Done : DoneProc, 0x02, 0);
                return null;
            }
        }

        private static int Column(SqliteDataReader reader, string name)
        {
            return Enumerable.Range(0, reader.FieldCount).Where(i => reader.GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(-1).First();
        }

        private long WriteRows(BinaryWriter w, SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Column types come from the returned values rather than from declared column types,
            // as SQL Server reports them; a column with no rows or only NULLs goes back as text.
            char[] kinds = Enumerable.Range(0, reader.FieldCount).Select(i => "TIFT"[rows.Select(r => "AIFT".IndexOf(Kind(r[i]))).DefaultIfEmpty(0).Max()]).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                WriteTypeInfo(w, kinds[i]);
                WriteBVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    WriteValue(w, kinds[i], row[i]);
                }
            }
            return rows.Count;
        }

        // The type a value goes back as: 'I' integer, 'F' float, 'T' text, 'A' NULL; a column takes the widest of its values (text when all are NULL).
        private static char Kind(object value)
        {
            if (value == null || value is DBNull)
            {
                return 'A';
            }
            if (value is long || value is int)
            {
                return 'I';
            }
            return value is double || value is decimal ? 'F' : 'T';
        }

        private static void WriteTypeInfo(BinaryWriter w, char kind)
        {
            if (kind == 'I' || kind == 'F')
            {
                // Every integer goes back as an 8-byte value, whereas SQL Server sends an int
                // column as 4 bytes.
                w.Write(kind == 'I' ? (byte)0x26 : (byte)0x6D);
                w.Write((byte)8);
            }
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)0xFFFF);
                w.Write(Collation);
            }
        }

        private static void WriteValue(BinaryWriter w, char kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (kind == 'I' || kind == 'F')
            {
                w.Write((byte)(isNull ? 0 : 8));
                if (!isNull && kind == 'I')
                {
                    w.Write(Convert.ToInt64(value));
                }
                else if (!isNull)
                {
                    w.Write(Convert.ToDouble(value));
                }
            }
            else if (isNull)
            {
                w.Write(ulong.MaxValue);
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
            }
        }

        private static Parameter ReadParameter(byte[] m, ref int pos)
        {
            Parameter parameter = new Parameter { Name = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2) };
            pos += 1 + (m[pos] * 2);
            parameter.Output = (m[pos++] & 0x01) != 0;
            byte type = m[pos++];
            if (type == 0x26 || type == 0x6E)
            {
                int length = m[pos + 1];
                pos += 2;
                parameter.Value = length == 0 ? DBNull.Value : Number(type, m, pos, length);
                pos += length;
            }
            else if (type == 0xE7 || type == 0xA7 || type == 0x23 || type == 0x63)
            {
                bool isLong = type == 0x23 || type == 0x63;
                bool plp = !isLong && BitConverter.ToUInt16(m, pos) == 0xFFFF;
                pos += (isLong ? 4 : 2) + Collation.Length;
                byte[] data = plp ? ReadPlp(m, ref pos) : ReadBytes(m, ref pos, isLong ? BitConverter.ToInt32(m, pos) : (short)BitConverter.ToUInt16(m, pos), isLong ? 4 : 2);
                parameter.Value = data == null ? (object)DBNull.Value : (type == 0xE7 || type == 0x63 ? Encoding.Unicode : Ansi).GetString(data);
            }
            else
            {
                // This exception is not caught in Rpc, so a parameter of another type, such as a
                // datetime, ends the connection, whereas SQL Server accepts such parameters.
                throw new NotSupportedException(string.Format("parameter type 0x{0:X2}", type));
            }
            return parameter;
        }

        private static byte[] ReadPlp(byte[] m, ref int pos)
        {
            long total = BitConverter.ToInt64(m, pos);
            pos += 8;
            if (total == -1)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            for (int chunk = BitConverter.ToInt32(m, pos); chunk != 0; chunk = BitConverter.ToInt32(m, pos))
            {
                data.Write(m, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return data.ToArray();
        }

        private static byte[] ReadBytes(byte[] m, ref int pos, int length, int prefix)
        {
            pos += prefix;
            if (length < 0)
            {
                return null;
            }
            byte[] data = new byte[length];
            Array.Copy(m, pos, data, 0, length);
            pos += length;
            return data;
        }

        // INTN (int or bigint) or MONEYN (money: the high then the low half of ten-thousandths).
        private static object Number(byte type, byte[] m, int pos, int length)
        {
            if (type == 0x6E)
            {
                // Money is turned into a double and may lose exactness, whereas SQL Server keeps
                // money as an exact fixed-point value.
                return (((long)BitConverter.ToInt32(m, pos) << 32) | BitConverter.ToUInt32(m, pos + 4)) / 10000.0;
            }
            return length == 4 ? BitConverter.ToInt32(m, pos) : BitConverter.ToInt64(m, pos);
        }

        private static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data, Encoding.Unicode));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void WriteError(BinaryWriter w, int number, string text)
        {
            WriteToken(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)text.Length);
                t.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarChar(t, "VerbaSqlServer");
                WriteBVarChar(t, "");
                t.Write(1);
            });
        }

        // A done token; command is the statement's kind (0xC1 a select, whose rows the client does not count as affected).
        private static void WriteDone(BinaryWriter w, byte token, ushort status, long count, ushort command = 0xC1)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
