// Part of the SQL Server stand-in (see Program.cs): one client connection speaking TDS 7.4.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class TdsSession
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, BulkLoad = 0x07, Login7 = 0x10, PreLogin = 0x12;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
    // Latin1_General_CI_AS
    internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private static readonly Regex BulkMetadataQuery = new(
        @"^\s*select @@trancount;\s*SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF;?.*sp_tablecollations", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex InsertBulk = new(@"^\s*insert bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly Database _database;
    private int _packetSize = 4096;
    private string? _bulkTable;

    public TdsSession(TcpClient client, Database database)
    {
        _client = client;
        _stream = client.GetStream();
        _database = database;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, payload) = ReadMessage();
                var reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                var response = new TokenWriter();
                switch (type)
                {
                    case PreLogin: WritePreLogin(response); break;
                    case Login7: WriteLogin(reader, response); break;
                    case SqlBatch:
                        SkipAllHeaders(reader);
                        RunBatch(Encoding.Unicode.GetString(payload, (int)reader.BaseStream.Position, payload.Length - (int)reader.BaseStream.Position), response);
                        break;
                    case Rpc: RunRpc(reader, response); break;
                    case BulkLoad: RunBulkLoad(reader, response); break;
                    // The reply only acknowledges the attention. Each message is handled to its
                    // end before the next is read, so nothing is cancelled, whereas SQL Server
                    // stops the request in progress.
                    case Attention: response.Done(TokenDone, DoneAttention, 0, 0); break;
                    default: throw new InvalidDataException($"Unsupported TDS message type 0x{type:X2}");
                }
                WriteMessage(response.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { _client.Close(); }
    }

    private (byte type, byte[] payload) ReadMessage()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type;
        byte status;
        do
        {
            _stream.ReadExactly(header);
            type = header[0];
            status = header[1];
            var length = (header[2] << 8) | header[3];
            var body = new byte[length - 8];
            _stream.ReadExactly(body);
            payload.Write(body);
        } while ((status & 0x01) == 0);
        return (type, payload.ToArray());
    }

    private void WriteMessage(byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int chunk = Math.Min(_packetSize - 8, data.Length - offset);
            bool last = offset + chunk >= data.Length;
            var packet = new byte[chunk + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((chunk + 8) >> 8);
            packet[3] = (byte)(chunk + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, chunk);
            _stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
    }

    private static void WritePreLogin(TokenWriter response)
    {
        // Options: version, encryption (not supported), instance, thread id, MARS; then their data.
        byte[] data = { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        var options = new (byte token, int length)[] { (0, 6), (1, 1), (2, 1), (3, 4), (4, 1) };
        int offset = options.Length * 5 + 1;
        foreach (var (token, length) in options)
        {
            response.Byte(token);
            response.UInt16BigEndian((ushort)offset);
            response.UInt16BigEndian((ushort)length);
            offset += length;
        }
        response.Byte(0xFF);
        response.Bytes(data);
    }

    private void WriteLogin(BinaryReader reader, TokenWriter response)
    {
        var payload = ((MemoryStream)reader.BaseStream).ToArray();
        _packetSize = Math.Clamp(BitConverter.ToInt32(payload, 8), 512, 32767);
        int dbOffset = BitConverter.ToUInt16(payload, 68), dbLength = BitConverter.ToUInt16(payload, 70);
        // Unlike SQL Server, the user name and password are never read. The database named in the
        // login is only echoed back, and every session uses the same SQLite file.
        var database = dbLength > 0 ? Encoding.Unicode.GetString(payload, dbOffset, dbLength * 2) : "master";

        response.EnvChange(1, database, "master");
        response.EnvChangeBytes(7, Collation);
        response.EnvChange(2, "us_english", "");
        response.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        // LOGINACK: interface, TDS 7.4, program name, program version
        var ack = new TokenWriter();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarChar("Microsoft SQL Server");
        ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        var ackBytes = ack.ToArray();
        response.Byte(0xAD);
        response.UInt16((ushort)ackBytes.Length);
        response.Bytes(ackBytes);
        response.Done(TokenDone, 0, 0, 0);
    }

    private static void SkipAllHeaders(BinaryReader reader)
    {
        var total = reader.ReadUInt32();
        reader.BaseStream.Position += total - 4;
    }

    private void RunBatch(string sql, TokenWriter response)
    {
        var bulkQuery = BulkMetadataQuery.Match(sql);
        if (bulkQuery.Success)
        {
            WriteBulkMetadata(SqlTranslator.Translate(bulkQuery.Groups[1].Value).Trim('[', ']'), response);
            return;
        }
        var insertBulk = InsertBulk.Match(sql);
        if (insertBulk.Success)
        {
            // Only the table name is taken from INSERT BULK. Its column list and any WITH options
            // are ignored, while SQL Server applies options such as CHECK_CONSTRAINTS and
            // FIRE_TRIGGERS.
            _bulkTable = SqlTranslator.Translate(insertBulk.Groups[1].Value).Trim('[', ']');
            response.Done(TokenDone, 0, 0, 0);
            return;
        }
        WriteResults(() => _database.Execute(sql, new Dictionary<string, object?>()), response, TokenDone);
    }

    private void WriteResults(Func<List<StatementResult>> execute, TokenWriter response, byte doneToken)
    {
        List<StatementResult> results;
        try
        {
            results = execute();
        }
        catch (SqliteException e)
        {
            Console.Error.WriteLine(e.Message);
            // Only SQLite errors become error tokens: 208 for a missing table and 50000 for
            // anything else, where SQL Server sends each error's own number. Other exceptions end
            // the connection through Run.
            response.Error(e.SqliteErrorCode == 1 && e.Message.Contains("no such table") ? 208 : 50000, e.Message);
            response.Done(doneToken, DoneError, 0, 0);
            return;
        }
        foreach (var result in results)
        {
            if (result.Columns == null)
                continue;
            response.ColumnMetadata(result.Columns);
            foreach (var row in result.Rows!)
                response.Row(result.Columns, row);
            response.Done(doneToken == TokenDoneProc ? TokenDoneInProc : TokenDone, DoneMore | DoneCount, 0xC1, result.Rows!.Count);
        }
        var affected = results.LastOrDefault(r => r.Columns == null);
        if (doneToken == TokenDoneProc)
        {
            if (affected != null)
                response.Done(TokenDoneInProc, DoneMore | DoneCount, 0xC3, affected.RecordsAffected);
            response.Byte(0x79);
            response.Int32(0);
            response.Done(TokenDoneProc, 0, 0xE0, 0);
        }
        else
        {
            response.Done(TokenDone, (ushort)(affected != null ? DoneCount : 0), 0xC3, affected?.RecordsAffected ?? 0);
        }
    }

    /// <summary>The three results SqlBulkCopy asks for first: @@trancount, the table's columns, their collations.</summary>
    private void WriteBulkMetadata(string table, TokenWriter response)
    {
        List<Column> columns;
        try
        {
            columns = _database.TableColumns(table);
        }
        catch (SqliteException e)
        {
            response.Error(208, e.Message);
            response.Done(TokenDone, DoneError, 0, 0);
            return;
        }
        var tranCount = new List<Column> { new("", SqlType.Int) };
        response.ColumnMetadata(tranCount);
        response.Row(tranCount, new object?[] { 0L });
        response.Done(TokenDone, DoneMore | DoneCount, 0xC1, 1);

        response.ColumnMetadata(columns);
        response.Done(TokenDone, DoneMore, 0xC1, 0);

        var collations = new List<Column> { new("colid", SqlType.Int), new("name", SqlType.NVarChar), new("tds_collation_100", SqlType.VarBinary), new("collation_name", SqlType.NVarChar) };
        response.ColumnMetadata(collations);
        for (int i = 0; i < columns.Count; i++)
        {
            bool text = columns[i].Type is SqlType.NVarChar or SqlType.NVarCharMax;
            response.Row(collations, new object?[] { (long)(i + 1), columns[i].Name, text ? Collation : null, text ? "Latin1_General_CI_AS" : null });
        }
        response.Done(TokenDone, DoneCount, 0xC1, columns.Count);
    }

    private void RunRpc(BinaryReader reader, TokenWriter response)
    {
        SkipAllHeaders(reader);
        var nameLength = reader.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(reader.ReadChars(nameLength));
        reader.ReadUInt16(); // option flags
        var parameters = new List<(string name, object? value)>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte(); // status flags
            var typeInfo = TypeInfo.Read(reader, inMetadata: false);
            parameters.Add((name, typeInfo.ReadValue(reader)));
        }
        // Only sp_executesql is run. Any other procedure name, or sp_executesql without
        // parameters, gets error 2812, where SQL Server would run a stored procedure of that name.
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
        {
            response.Error(2812, $"Could not find stored procedure '{procedure}'.");
            response.Done(TokenDoneProc, DoneError, 0, 0);
            return;
        }
        var sql = (string)parameters[0].value!;
        var values = parameters.Skip(2).ToDictionary(p => p.name, p => p.value);
        WriteResults(() => _database.Execute(sql, values), response, TokenDoneProc);
    }

    /// <summary>The rows of a bulk load: the client's column metadata, then ROW tokens, then DONE.</summary>
    private void RunBulkLoad(BinaryReader reader, TokenWriter response)
    {
        if (reader.ReadByte() != 0x81)
            throw new InvalidDataException("Bulk load without column metadata");
        var count = reader.ReadUInt16();
        var columns = new List<(string name, TypeInfo type)>();
        for (int i = 0; i < count; i++)
        {
            reader.ReadUInt32(); // user type
            reader.ReadUInt16(); // flags
            var type = TypeInfo.Read(reader, inMetadata: true);
            columns.Add((new string(reader.ReadChars(reader.ReadByte())), type));
        }
        var rows = new List<object?[]>();
        while (reader.ReadByte() == 0xD1)
            rows.Add(columns.Select(c => c.type.ReadValue(reader)).ToArray());

        var names = string.Join(", ", columns.Select(c => $"[{c.name}]"));
        var placeholders = string.Join(", ", columns.Select((_, i) => $"@p{i}"));
        WriteResults(() =>
        {
            int inserted = 0;
            foreach (var row in rows)
            {
                var values = row.Select((v, i) => ($"@p{i}", v)).ToDictionary(p => p.Item1, p => p.v);
                inserted += _database.Execute($"INSERT INTO [{_bulkTable}] ({names}) VALUES ({placeholders})", values).Sum(r => Math.Max(r.RecordsAffected, 0));
            }
            return new List<StatementResult> { new(null, null, inserted) };
        }, response, TokenDone);
    }
}
