// Stand-in for SQL Server, which can't be had on these machines. It speaks enough TDS 7.4 for
// System.Data.SqlClient to log in, send batches and sp_executesql calls, and read results, and
// it carries out only the statement forms that the i_patch_master page sends, over an in-memory
// catalog of tables and stored procedures that those statements build. Names compare without
// regard to case. Usage: mono sqlserver.exe PORT (it listens on 127.0.0.1).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class SqlError : Exception
{
    public int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

class Column { public string Name, Type, Default; public bool Identity; }

class Table
{
    public string Name;
    public List<Column> Columns = new List<Column>();
    public List<List<string>> Rows = new List<List<string>>();
    public int LastIdentity;

    public int Index(string column)
    {
        int i = Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
        if (i < 0) throw new SqlError(207, "Invalid column name '" + column + "'.");
        return i;
    }
}

class Result { public string[] Columns; public List<string[]> Rows; public int Count = -1; }

class Token { public string Text; public int Start; public bool Literal, Bracketed; }

// Parses one batch into steps, then runs them: a syntax error stops the whole batch, an error
// while running stops it at that statement, the statements before it staying done.
class Batch
{
    static readonly Dictionary<string, Table> tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public static readonly object Catalog = new object();

    readonly string sql;
    readonly Dictionary<string, string> parameters;
    readonly List<Token> t = new List<Token>();
    int i;

    public Batch(string sql, Dictionary<string, string> parameters)
    {
        this.sql = sql;
        this.parameters = parameters;
        foreach (Match m in Regex.Matches(sql, @"'(?:[^']|'')*'|\[[^\]]*\]|[\w@#$]+|\S"))
        {
            string s = m.Value;
            Token k = new Token { Text = s, Start = m.Index };
            if (s[0] == '\'') { k.Literal = true; k.Text = s.Substring(1, s.Length - 2).Replace("''", "'"); }
            else if (s[0] == '[' && s.Length > 1) { k.Bracketed = true; k.Text = s.Substring(1, s.Length - 2); }
            t.Add(k);
        }
    }

    public void Run(Action<Result> output)
    {
        List<Func<Result>> steps = new List<Func<Result>>();
        while (i < t.Count)
        {
            if (!Accept(";")) steps.Add(Statement());
        }
        foreach (Func<Result> step in steps) output(step());
    }

    bool Is(string word) { return i < t.Count && !t[i].Literal && !t[i].Bracketed && t[i].Text.Equals(word, StringComparison.OrdinalIgnoreCase); }
    bool Accept(string word) { if (!Is(word)) return false; i++; return true; }
    void Expect(string word) { if (!Accept(word)) throw Syntax(); }
    SqlError Syntax() { return new SqlError(102, "Incorrect syntax near '" + (i < t.Count ? t[i].Text : sql.Trim()) + "'."); }

    string Identifier()
    {
        if (i >= t.Count || t[i].Literal || !(t[i].Bracketed || Regex.IsMatch(t[i].Text, @"^[A-Za-z_#]"))) throw Syntax();
        return t[i++].Text;
    }

    // A name such as [dbo].[TapalInward]: its parts, the last one the object's own name.
    List<string> Name()
    {
        List<string> parts = new List<string> { Identifier() };
        while (Accept(".")) parts.Add(Identifier());
        return parts;
    }

    string Value()
    {
        if (i >= t.Count) throw Syntax();
        Token k = t[i++];
        if (k.Literal) return k.Text;
        if (k.Text.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (k.Text.StartsWith("@"))
        {
            string v;
            if (!parameters.TryGetValue(k.Text, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + k.Text + "\".");
            return v;
        }
        if (Regex.IsMatch(k.Text, @"^\d+$")) return k.Text;
        i--;
        throw Syntax();
    }

    Func<Result> Statement()
    {
        int start = i;
        if (Accept("create") || Accept("alter"))
        {
            bool create = t[start].Text.Equals("create", StringComparison.OrdinalIgnoreCase);
            if (Accept("table")) return create ? CreateTable() : AlterTable();
            if (Accept("proc") || Accept("procedure")) return Procedure(create, t[start].Start);
        }
        else if (Accept("select")) return Select();
        else if (Accept("update")) return Update();
        else if (Accept("insert")) return Insert();
        else if (Accept("if")) return If();
        i = start;
        throw Syntax();
    }

    static Table Find(string name)
    {
        Table table;
        if (!tables.TryGetValue(name, out table)) throw new SqlError(208, "Invalid object name '" + name + "'.");
        return table;
    }

    // The rest of the batch is the procedure's text, as in SQL Server.
    Func<Result> Procedure(bool create, int textStart)
    {
        string name = Name().Last();
        i = t.Count;
        string text = sql.Substring(textStart).Trim();
        return () =>
        {
            if (create && procedures.ContainsKey(name)) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            if (!create && !procedures.ContainsKey(name)) throw new SqlError(208, "Invalid object name '" + name + "'.");
            procedures[name] = text;
            return null;
        };
    }

    string Type()
    {
        string type = Identifier().ToLowerInvariant();
        if (Accept("("))
        {
            while (!Accept(")")) { if (++i > t.Count) throw Syntax(); }
        }
        return type;
    }

    Column ColumnDefinition()
    {
        Column c = new Column { Name = Identifier(), Type = Type() };
        while (true)
        {
            if (Accept("identity"))
            {
                c.Identity = true;
                if (Accept("(")) { Value(); Expect(","); Value(); Expect(")"); }
            }
            else if (Accept("not")) Expect("null");
            else if (Accept("null")) { }
            else if (Accept("default")) c.Default = Value();
            else if (Accept("constraint")) Identifier();
            else if (Accept("primary")) Expect("key");
            else return c;
        }
    }

    Func<Result> CreateTable()
    {
        Table table = new Table { Name = Name().Last() };
        Expect("(");
        do table.Columns.Add(ColumnDefinition()); while (Accept(","));
        Expect(")");
        if (Accept("on")) Name();
        return () =>
        {
            if (tables.ContainsKey(table.Name)) throw new SqlError(2714, "There is already an object named '" + table.Name + "' in the database.");
            tables[table.Name] = table;
            return null;
        };
    }

    Func<Result> AlterTable()
    {
        string name = Name().Last();
        Func<Table> find = () =>
        {
            if (!tables.ContainsKey(name)) throw new SqlError(4902, "Cannot find the object \"" + name + "\" because it does not exist or you do not have permissions.");
            return tables[name];
        };
        if (Accept("alter"))
        {
            Expect("column");
            string column = Identifier();
            string type = Type();
            if (!Accept("null") && Accept("not")) Expect("null");
            return () =>
            {
                Table table = find();
                int at = table.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
                if (at < 0) throw new SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '" + column + "' does not exist in table '" + table.Name + "'.");
                table.Columns[at].Type = type;
                return null;
            };
        }
        Expect("add");
        List<Column> added = new List<Column>();
        do added.Add(ColumnDefinition()); while (Accept(","));
        return () =>
        {
            Table table = find();
            foreach (Column c in added)
            {
                if (table.Columns.Any(o => o.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(2705, "Column names in each table must be unique. Column name '" + c.Name + "' in table '" + table.Name + "' is specified more than once.");
            }
            foreach (Column c in added)
            {
                table.Columns.Add(c);
                foreach (List<string> row in table.Rows) row.Add(c.Identity ? (++table.LastIdentity).ToString() : c.Default);
            }
            return null;
        };
    }

    // column = value, as often as the separator follows.
    List<KeyValuePair<string, string>> Pairs(string separator)
    {
        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
        do
        {
            string column = Identifier();
            Expect("=");
            pairs.Add(new KeyValuePair<string, string>(column, Value()));
        } while (Accept(separator));
        return pairs;
    }

    // WHERE column = value [AND column = value ...], compared without regard to case.
    Func<Table, List<List<string>>> Where()
    {
        List<KeyValuePair<string, string>> conditions = Accept("where") ? Pairs("and") : new List<KeyValuePair<string, string>>();
        return table =>
        {
            List<KeyValuePair<int, string>> tests = conditions.Select(c => new KeyValuePair<int, string>(table.Index(c.Key), c.Value)).ToList();
            return table.Rows.Where(r => tests.All(c => string.Equals(r[c.Key], c.Value, StringComparison.OrdinalIgnoreCase))).ToList();
        };
    }

    static Table View(string name)
    {
        Table view = new Table { Name = name };
        Action<string[]> columns = names => view.Columns.AddRange(names.Select(n => new Column { Name = n }));
        switch (name.ToUpperInvariant())
        {
            case "TABLES":
                columns(new[] { "TABLE_NAME" });
                view.Rows = tables.Values.Select(x => new List<string> { x.Name }).ToList();
                break;
            case "COLUMNS":
                columns(new[] { "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE" });
                view.Rows = tables.Values.SelectMany(x => x.Columns.Select(c => new List<string> { x.Name, c.Name, c.Type })).ToList();
                break;
            case "ROUTINES":
                // Like SQL Server, ROUTINE_DEFINITION holds the first 4000 characters of the text.
                columns(new[] { "ROUTINE_NAME", "ROUTINE_DEFINITION" });
                view.Rows = procedures.Select(p => new List<string> { p.Key, p.Value.Length > 4000 ? p.Value.Substring(0, 4000) : p.Value }).ToList();
                break;
            default:
                throw new SqlError(208, "Invalid object name 'INFORMATION_SCHEMA." + name + "'.");
        }
        return view;
    }

    Func<Result> Select()
    {
        List<string> columns = new List<string>();
        if (!Accept("*"))
        {
            do columns.Add(Identifier()); while (Accept(","));
        }
        Expect("from");
        List<string> name = Name();
        Func<Table, List<List<string>>> where = Where();
        bool view = name.Count > 1 && name[name.Count - 2].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase);
        return () =>
        {
            Table table = view ? View(name.Last()) : Find(name.Last());
            List<int> at = columns.Count == 0 ? Enumerable.Range(0, table.Columns.Count).ToList() : columns.Select(table.Index).ToList();
            return new Result
            {
                Columns = at.Select(c => table.Columns[c].Name).ToArray(),
                Rows = where(table).Select(r => at.Select(c => r[c]).ToArray()).ToList()
            };
        };
    }

    Func<Result> Update()
    {
        string name = Name().Last();
        Expect("set");
        List<KeyValuePair<string, string>> sets = Pairs(",");
        Func<Table, List<List<string>>> where = Where();
        return () =>
        {
            Table table = Find(name);
            List<KeyValuePair<int, string>> at = sets.Select(s => new KeyValuePair<int, string>(table.Index(s.Key), s.Value)).ToList();
            List<List<string>> rows = where(table);
            foreach (List<string> row in rows) foreach (KeyValuePair<int, string> s in at) row[s.Key] = s.Value;
            return new Result { Count = rows.Count };
        };
    }

    Func<Result> Insert()
    {
        Expect("into");
        string name = Name().Last();
        List<string> columns = new List<string>();
        Expect("(");
        do columns.Add(Identifier()); while (Accept(","));
        Expect(")");
        Expect("values");
        Expect("(");
        List<string> values = new List<string>();
        do values.Add(Value()); while (Accept(","));
        Expect(")");
        if (values.Count != columns.Count) throw new SqlError(109, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
        return () =>
        {
            Table table = Find(name);
            List<string> row = table.Columns.Select(c => c.Identity ? (++table.LastIdentity).ToString() : c.Default).ToList();
            for (int c = 0; c < columns.Count; c++) row[table.Index(columns[c])] = values[c];
            table.Rows.Add(row);
            return new Result { Count = 1 };
        };
    }

    // IF EXISTS (SELECT ...) statement [ELSE statement]
    Func<Result> If()
    {
        Expect("exists");
        Expect("(");
        Expect("select");
        Func<Result> test = Select();
        Expect(")");
        Func<Result> then = Statement();
        Func<Result> otherwise = Accept("else") ? Statement() : () => null;
        return () => test().Rows.Count > 0 ? then() : otherwise();
    }
}

class SqlServerStandIn
{
    static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    MemoryStream answer = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                    if (type == 0x12) Prelogin(w);
                    else if (type == 0x10) Login(w);
                    else if (type == 0x01) Run(w, Encoding.Unicode.GetString(message, Skip(message), message.Length - Skip(message)), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    else if (type == 0x03) Rpc(w, message);
                    else Error(w, 102, "Unsupported request type " + type + ".");
                    Send(stream, answer.ToArray());
                }
            }
        }
        catch (IOException)
        {
        }
    }

    // One whole message: packets are read up to the one with the end-of-message bit.
    static byte[] Read(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!Fill(stream, header)) return null;
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(stream, body)) return null;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int n = 0, got; n < buffer.Length; n += got)
        {
            if ((got = stream.Read(buffer, n, buffer.Length - n)) == 0) return false;
        }
        return true;
    }

    static void Send(Stream stream, byte[] data)
    {
        const int size = 4096 - 8;
        for (int at = 0, id = 1; at < data.Length || at == 0; at += size, id++)
        {
            int n = Math.Min(size, data.Length - at);
            bool last = at + n >= data.Length;
            byte[] packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = (byte)id;
            Array.Copy(data, at, packet, 8, n);
            stream.Write(packet, 0, packet.Length);
            if (last) break;
        }
    }

    // The ALL_HEADERS block ahead of a batch or RPC: its first four bytes give its length.
    static int Skip(byte[] message) { return BitConverter.ToInt32(message, 0); }

    static void Prelogin(BinaryWriter w)
    {
        // VERSION at offset 11, six bytes; ENCRYPTION at offset 17, one byte: 2, not supported.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
    }

    static void Login(BinaryWriter w)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(collation);
        w.Write((byte)0);
        string name = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, name);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Done(w, 0, 0, 0);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Done(BinaryWriter w, ushort status, ushort command, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void Error(BinaryWriter w, int number, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(1);
        Done(w, 0x02, 0, 0);
    }

    // sp_executesql (procedure id 10): @stmt, @params, then the values, all nvarchar.
    static void Rpc(BinaryWriter w, byte[] message)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        r.BaseStream.Position = Skip(message);
        if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
        {
            Error(w, 2812, "Only sp_executesql is supported.");
            return;
        }
        r.ReadUInt16();
        List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
        while (r.BaseStream.Position < message.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            byte type = r.ReadByte();
            if (type != 0xE7)
            {
                Error(w, 8016, "Parameter " + name + " is of a type that is not supported (0x" + type.ToString("X2") + ").");
                return;
            }
            bool plp = r.ReadUInt16() == 0xFFFF;
            r.ReadBytes(5);
            string value = null;
            if (plp)
            {
                if (r.ReadUInt64() != ulong.MaxValue)
                {
                    MemoryStream text = new MemoryStream();
                    for (int n; (n = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(n), 0, n);
                    value = Encoding.Unicode.GetString(text.ToArray());
                }
            }
            else
            {
                ushort n = r.ReadUInt16();
                if (n != 0xFFFF) value = Encoding.Unicode.GetString(r.ReadBytes(n));
            }
            values.Add(new KeyValuePair<string, string>(name, value));
        }
        Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> p in values.Skip(2)) parameters[p.Key] = p.Value;
        Run(w, values[0].Value, parameters);
    }

    static void Run(BinaryWriter w, string sql, Dictionary<string, string> parameters)
    {
        string shown = Regex.Replace(sql.Trim(), @"\s+", " ");
        if (shown.Length > 120) shown = shown.Substring(0, 120) + "...";
        try
        {
            lock (Batch.Catalog)
            {
                new Batch(sql, parameters).Run(result =>
                {
                    if (result == null) Done(w, 0x01, 0, 0);
                    else if (result.Columns == null) Done(w, 0x11, 0xC3, result.Count);
                    else Rows(w, result);
                });
            }
            Done(w, 0, 0, 0);
            Console.WriteLine("ok: " + shown);
        }
        catch (Exception e)
        {
            int number = e is SqlError ? ((SqlError)e).Number : 102;
            Error(w, number, e.Message);
            Console.WriteLine("error " + number + " (" + e.Message + "): " + shown);
        }
    }

    static void Rows(BinaryWriter w, Result result)
    {
        w.Write((byte)0x81);
        w.Write((ushort)result.Columns.Length);
        foreach (string name in result.Columns)
        {
            w.Write(0);
            w.Write((ushort)1);
            w.Write((byte)0xE7);
            w.Write((ushort)8000);
            w.Write(collation);
            BVarChar(w, name);
        }
        foreach (string[] row in result.Rows)
        {
            w.Write((byte)0xD1);
            foreach (string value in row)
            {
                if (value == null) { w.Write((ushort)0xFFFF); continue; }
                byte[] bytes = Encoding.Unicode.GetBytes(value);
                w.Write((ushort)bytes.Length);
                w.Write(bytes);
            }
        }
        Done(w, 0x11, 0xC1, result.Rows.Count);
    }
}
