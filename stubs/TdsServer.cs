// A stand-in for SQL Server, not SQL Server: just enough TDS for SqlClient, each batch run on SQLite.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs;

public class TdsServer
{
    SqliteConnection db;
    BinaryWriter reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);

    // Serves <folder>/<catalog>.db on a free loopback port, which it returns.
    public static int Start(string folder)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                Socket client = listener.AcceptSocket();
                client.NoDelay = true;
                new Thread(() => new TdsServer().Serve(new NetworkStream(client, true), folder)) { IsBackground = true }.Start();
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void Serve(NetworkStream stream, string folder)
    {
        byte[] header = new byte[8];
        try
        {
            while (true)
            {
                MemoryStream message = new MemoryStream();
                do
                {
                    stream.ReadExactly(header);
                    byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(body);
                    message.Write(body);
                }
                while ((header[1] & 1) == 0);
                Answer(header[0], message.ToArray(), folder);
                byte[] payload = ((MemoryStream)reply.BaseStream).ToArray();
                reply.BaseStream.SetLength(0);
                for (int at = 0, id = 1; at < payload.Length; at += 4088, id++)
                {
                    int length = Math.Min(4088, payload.Length - at);
                    stream.Write(new byte[] { 4, (byte)(at + length < payload.Length ? 0 : 1), (byte)(length + 8 >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
                    stream.Write(payload, at, length);
                }
            }
        }
        catch
        {
            db?.Dispose();
        }
    }

    /// <summary>
    /// Only prelogin, login, SQL batch and transaction-manager requests are served. Anything else,
    /// such as the RPC request that SqlClient sends for a parameterized command, gets an error
    /// here, where SQL Server would run it.
    /// </summary>
    void Answer(int type, byte[] data, string folder)
    {
        int skip = BitConverter.ToInt32(data, 0);
        // PRELOGIN: VERSION, ENCRYPTION 2 (not supported).
        if (type == 18)
            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 255, 0, 0, 0, 0, 0, 0, 2 });
        else if (type == 16)
        {
            // Any user name and password are accepted unchecked, unlike SQL Server. The catalog
            // only picks a SQLite file in the folder, with an empty name opening master.db.
            string catalog = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), data[70] * 2);
            db = new SqliteConnection("Data Source=" + Path.Combine(folder, (catalog == "" ? "master" : catalog) + ".db"));
            db.Open();
            reply.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0 });
            Done(0, 0, 0);
        }
        else if (type == 1)
            Execute(Encoding.Unicode.GetString(data, skip, data.Length - skip));
        else if (type == 14)
        {
            // Transaction manager: 5 begin, 7 commit, 8 rollback.
            reply.Write(data[skip] == 5 ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0xE3, 3, 0, (byte)(data[skip] + 2), 0, 0 });
            Execute(data[skip] == 5 ? "BEGIN" : data[skip] == 7 ? "COMMIT" : "ROLLBACK");
        }
        else
            Error(0, "Unsupported request");
    }

    void Execute(string sql)
    {
        long before = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
        try
        {
            using SqliteDataReader reader = new SqliteCommand(sql, db).ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    WriteResult(reader);
            }
            while (reader.NextResult());
            Done(0x10, 0, SQLitePCL.raw.sqlite3_total_changes(db.Handle) - before);
        }
        catch (SqliteException e)
        {
            reply.BaseStream.SetLength(0);
            // The error number is SQLite's result code and the text is SQLite's message, not SQL
            // Server's error number and wording.
            Error(e.SqliteErrorCode, e.Message);
        }
    }

    void WriteResult(SqliteDataReader reader)
    {
        List<object[]> rows = new List<object[]>();
        int[] kinds = new int[reader.FieldCount];
        while (reader.Read())
        {
            object[] row = new object[kinds.Length];
            reader.GetValues(row);
            rows.Add(row);
            for (int i = 0; i < row.Length; i++)
                kinds[i] |= row[i] is long ? 1 : row[i] is double ? 2 : row[i] is DBNull ? 0 : 4;
        }
        reply.Write((byte)0x81);
        reply.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            // Integers go as INTN, reals or a mix of both as FLTN, the rest as NVARCHAR(max).
            kinds[i] = kinds[i] > 0 ? kinds[i] : reader.GetFieldType(i) == typeof(long) ? 1 : reader.GetFieldType(i) == typeof(double) ? 2 : 4;
            reply.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
            reply.Write(kinds[i] == 1 ? new byte[] { 0x26, 8 } : kinds[i] < 4 ? new byte[] { 0x6D, 8 } : new byte[] { 0xE7, 255, 255, 9, 4, 208, 0, 52 });
            reply.Write((byte)reader.GetName(i).Length);
            reply.Write(reader.GetName(i).ToCharArray());
        }
        foreach (object[] row in rows)
        {
            reply.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is DBNull)
                    reply.Write(kinds[i] < 4 ? new byte[1] : BitConverter.GetBytes(-1L));
                else if (kinds[i] < 4)
                {
                    reply.Write((byte)8);
                    reply.Write(kinds[i] == 1 ? (long)row[i] : BitConverter.DoubleToInt64Bits(Convert.ToDouble(row[i])));
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(FormattableString.Invariant($"{row[i]}"));
                    reply.Write((long)text.Length);
                    reply.Write(text.Length);
                    reply.Write(text);
                    reply.Write(text.Length > 0 ? new byte[4] : text);
                }
            }
        }
        Done(0x11, 0xC1, rows.Count);
    }

    void Error(int number, string message)
    {
        reply.Write((byte)0xAA);
        reply.Write((ushort)(14 + message.Length * 2));
        reply.Write(number);
        reply.Write(new byte[] { 1, 16 });
        reply.Write((ushort)message.Length);
        reply.Write(message.ToCharArray());
        reply.Write(new byte[6]);
        Done(2, 0, 0);
    }

    void Done(int status, int command, long rows)
    {
        reply.Write((byte)0xFD);
        reply.Write((ushort)status);
        reply.Write((ushort)command);
        reply.Write(rows);
    }
}
