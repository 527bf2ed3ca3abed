// Stand-in for SQL Server, which can't be had here. It speaks only the TDS that System.Data.SqlClient sends to
// log in and run a plain text batch, and runs the batch on the SQLite file <data folder>/<database>.db, with the
// T-SQL functions that the batches use given to SQLite. Started as: SqlServer <port> <data folder>
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlServer
{
    /// <summary>
    /// Answers each TDS request from a client with one response message, and runs every batch's SQL
    /// on the SQLite file named at login. Unlike SQL Server, it accepts no encryption and does no
    /// authentication.
    /// </summary>
    internal class Program
    {
        static string dataFolder;

        static void Main(string[] args)
        {
            dataFolder = args[1];

            // Give SQLite the T-SQL functions that the batches use
            SQLiteFunction.RegisterFunction(typeof(DateDiff));
            SQLiteFunction.RegisterFunction(typeof(GetDate));
            SQLiteFunction.RegisterFunction(typeof(ConvertTo));

            // Serve each client on its own task, on this machine only
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            SQLiteConnection database = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        MemoryStream request = new MemoryStream();
                        byte type = ReadMessage(stream, request);
                        byte[] payload = request.ToArray();
                        MemoryStream response = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(response);

                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, and ENCRYPTION not supported, so no TLS follows
                            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // LOGIN7: open the database that it names
                            string name = Encoding.Unicode.GetString(payload, BitConverter.ToUInt16(payload, 68), BitConverter.ToUInt16(payload, 70) * 2);
                            // Only the database name is taken from LOGIN7; the user name and
                            // password are ignored, whereas SQL Server rejects a bad login.
                            try
                            {
                                database = new SQLiteConnection($"Data Source={Path.Combine(dataFolder, name + ".db")};Version=3;FailIfMissing=True;");
                                database.Open();
                                byte[] program = Encoding.Unicode.GetBytes("SqlServer");
                                // Only LOGINACK and DONE are sent, without the ENVCHANGE tokens
                                // that SQL Server sends after a login.
                                writer.Write((byte)0xAD);
                                writer.Write((ushort)(10 + program.Length));
                                writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
                                writer.Write(program);
                                writer.Write(new byte[] { 16, 0, 0, 0 });
                                WriteDone(writer, 0, 0);
                            }
                            catch (SQLiteException ex)
                            {
                                WriteError(writer, 4060, $"Cannot open database \"{name}\" requested by the login. {ex.Message}");
                            }
                        }
                        else if (type == 0x01)
                        {
                            // SQL_BATCH: skip ALL_HEADERS, the rest is the text
                            int headers = BitConverter.ToInt32(payload, 0);
                            string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
                            try
                            {
                                RunBatch(database, sql, writer);
                            }
                            catch (SQLiteException ex)
                            {
                                WriteError(writer, 50000, ex.Message);
                            }
                        }
                        else
                        {
                            // Other requests get an error here, while SQL Server serves them.
                            // These include RPC, which SqlClient uses for commands with
                            // parameters, and attention, which cancels.
                            WriteError(writer, 50000, $"Packet type {type} is not supported by this stand-in.");
                        }
                        WriteMessage(stream, response.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client has gone
                }
                finally
                {
                    database?.Dispose();
                }
            }
        }

        static void RunBatch(SQLiteConnection database, string sql, BinaryWriter writer)
        {
            // T-SQL's bare unit and type words (DATEDIFF(D, ...), CONVERT(INT, ...)) as strings for the functions below
            sql = Regex.Replace(sql, @"\b(DATEDIFF|CONVERT)\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);

            // Read every row first: a column's type is the one its values have
            List<object[]> rows = new List<object[]>();
            int columns;
            string[] names;
            // Result sets after the first one in the batch are never read, unlike SQL Server,
            // which returns each of them.
            using (SQLiteCommand command = new SQLiteCommand(sql, database))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                columns = reader.FieldCount;
                names = new string[columns];
                for (int i = 0; i < columns; i++)
                {
                    names[i] = reader.GetName(i);
                }
                while (reader.Read())
                {
                    object[] row = new object[columns];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }

            // 0x26 INTN where every value is whole, 0x6D FLTN where every value is a number, else 0xE7 NVARCHAR
            byte[] types = new byte[columns];
            // Types come from the values, not from the declared columns as in SQL Server. Whole
            // numbers go as 8-byte INTN, other numbers as FLTN, and dates and all else as NVARCHAR
            // text. With no rows, every column is INTN.
            for (int i = 0; i < columns; i++)
            {
                types[i] = 0x26;
                foreach (object[] row in rows)
                {
                    if (row[i] is double || row[i] is decimal)
                    {
                        types[i] = types[i] == 0x26 ? (byte)0x6D : types[i];
                    }
                    else if (!(row[i] is long || row[i] is int || row[i] is DBNull))
                    {
                        types[i] = 0xE7;
                    }
                }
            }

            // COLMETADATA: user type, flags (nullable), type, name
            if (columns > 0)
            {
                writer.Write((byte)0x81);
                writer.Write((ushort)columns);
                for (int i = 0; i < columns; i++)
                {
                    writer.Write(0u);
                    writer.Write((ushort)1);
                    writer.Write(types[i]);
                    if (types[i] == 0xE7)
                    {
                        writer.Write((ushort)8000);
                        writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    }
                    else
                    {
                        writer.Write((byte)8);
                    }
                    byte[] name = Encoding.Unicode.GetBytes(names[i]);
                    writer.Write((byte)(name.Length / 2));
                    writer.Write(name);
                }
            }

            // ROW tokens, NULL as length 0 (0xFFFF for NVARCHAR)
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < columns; i++)
                {
                    if (types[i] == 0xE7)
                    {
                        byte[] text = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        writer.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        writer.Write(text ?? new byte[0]);
                    }
                    else if (row[i] is DBNull)
                    {
                        writer.Write((byte)0);
                    }
                    else
                    {
                        writer.Write((byte)8);
                        if (types[i] == 0x26)
                        {
                            writer.Write(Convert.ToInt64(row[i]));
                        }
                        else
                        {
                            writer.Write(Convert.ToDouble(row[i]));
                        }
                    }
                }
            }
            WriteDone(writer, 0x10, rows.Count);
        }

        static byte ReadMessage(Stream stream, MemoryStream payload)
        {
            // Packets until the end-of-message bit; the header's length is big-endian
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                payload.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return header[0];
        }

        static void WriteMessage(Stream stream, byte[] payload)
        {
            // Tabular result packets of 4096 bytes at most, the last with the end-of-message bit
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4096 - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            }
            while (offset < payload.Length);
        }

        static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        static void WriteError(BinaryWriter writer, int number, string message)
        {
            // ERROR: number, state, class, message, server name, procedure name, line number; then DONE with the error bit
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + text.Length + server.Length));
            writer.Write(number);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)(text.Length / 2));
            writer.Write(text);
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(0);
            WriteDone(writer, 0x02, 0);
        }
    }

    // DATEDIFF(unit, start, end) in days: the day boundaries from start to end
    [SQLiteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
    public class DateDiff : SQLiteFunction
    {
        /// <summary>
        /// The unit is ignored and days are always counted, whereas SQL Server counts in the unit
        /// it is given.
        /// </summary>
        public override object Invoke(object[] args)
        {
            if (args[1] is DBNull || args[2] is DBNull)
            {
                return DBNull.Value;
            }
            return (long)(Convert.ToDateTime(args[2], CultureInfo.InvariantCulture).Date - Convert.ToDateTime(args[1], CultureInfo.InvariantCulture).Date).TotalDays;
        }
    }

    // GETDATE(): this machine's date and time now
    [SQLiteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GetDate : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // Gives text, where SQL Server gives a datetime value.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    // CONVERT(type, value[, style]): INT cuts the fraction off; VARCHAR with style 105 is dd-mm-yyyy
    [SQLiteFunction(Name = "CONVERT", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class ConvertTo : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[1] is DBNull)
            {
                return DBNull.Value;
            }
            if (string.Equals((string)args[0], "INT", StringComparison.OrdinalIgnoreCase))
            {
                return (long)Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
            }
            // A style other than 105 is ignored, and any target type but INT gives the value back
            // as text.
            if (args.Length > 2 && Convert.ToInt32(args[2]) == 105)
            {
                return Convert.ToDateTime(args[1], CultureInfo.InvariantCulture).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(args[1], CultureInfo.InvariantCulture);
        }
    }
}
