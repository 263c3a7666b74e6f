// Stands in for Microsoft SQL Server: the schemas, table types and tables that its T-SQL scripts create, the rows
// kept in memory, and the statements that W_3_DatabaseOperations sends. Any other statement fails as on the server.
using System.Data.SqlTypes;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    public class SqlServerError : Exception
    {
        public SqlServerError(int number, string message) : base(message)
        {
            Number = number;
        }
        public int Number { get; }
    }

    public class Column
    {
        public string Name = "";
        public string Type = "nvarchar";
        public int Length = -1;
        public byte Precision = 18;
        public byte Scale;
        public bool PrimaryKey;
    }

    public class Table
    {
        public string Schema = "";
        public string Name = "";
        public List<Column> Columns = new List<Column>();
        public List<object?[]> Rows = new List<object?[]>();

        public int IndexOf(string column)
        {
            var index = Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new SqlServerError(207, $"Invalid column name '{column}'.");
            }
            return index;
        }
    }

    public class Database
    {
        static readonly Regex Create = new Regex(@"CREATE\s+(?<kind>SCHEMA|TYPE|TABLE)\s+\[(?<schema>[^\]]+)\](?:\.\[(?<name>[^\]]+)\])?", RegexOptions.IgnoreCase);
        static readonly Regex ColumnDefinition = new Regex(@"\[(?<name>[^\]]+)\]\s+(?<type>\w+)(?:\((?<length>\w+)(?:,\s*(?<scale>\d+))?\))?(?<rest>[^,\r\n]*)");
        static readonly Regex Insert = new Regex(@"^INSERT INTO \[(?<schema>[^\]]+)\]\.\[(?<name>[^\]]+)\] \((?<columns>.*)\) SELECT (?<sources>.*) FROM (?<rows>@\w+)$", RegexOptions.Singleline);
        static readonly Regex Join = new Regex(@"^(?<head>.*?)\s*FROM \[(?<schema>[^\]]+)\]\.\[(?<name>[^\]]+)\] a INNER JOIN (?<rows>@\w+) b ON a\.\[(?<key>[^\]]+)\] = b\.\[?(?<rowKey>\w+)\]?$", RegexOptions.Singleline);
        static readonly Regex Name = new Regex(@"\[([^\]]+)\]");

        readonly Dictionary<string, Table> _types = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads only CREATE TYPE and CREATE TABLE. CREATE SCHEMA records nothing, and the script's
        /// other statements are not run as SQL Server would run them. A table's columns are the
        /// bracketed definitions up to the next CREATE.
        /// </summary>
        public void RunScript(string script)
        {
            var creates = Create.Matches(script);
            for (int i = 0; i < creates.Count; i++)
            {
                var create = creates[i];
                var schema = create.Groups["schema"].Value;
                if (create.Groups["kind"].Value.Equals("SCHEMA", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var end = i + 1 < creates.Count ? creates[i + 1].Index : script.Length;
                var body = script.Substring(create.Index + create.Length, end - create.Index - create.Length);
                var table = new Table { Schema = schema, Name = create.Groups["name"].Value };
                foreach (Match definition in ColumnDefinition.Matches(body))
                {
                    var size = definition.Groups["length"].Value;
                    var type = definition.Groups["type"].Value.ToLowerInvariant();
                    table.Columns.Add(new Column
                    {
                        Name = definition.Groups["name"].Value,
                        Type = type,
                        Length = type != "decimal" && int.TryParse(size, out var length) ? length : -1,
                        Precision = type == "decimal" && size != "" ? byte.Parse(size) : (byte)18,
                        Scale = definition.Groups["scale"].Success ? byte.Parse(definition.Groups["scale"].Value) : (byte)0,
                        PrimaryKey = definition.Groups["rest"].Value.Contains("PRIMARY KEY", StringComparison.OrdinalIgnoreCase),
                    });
                }
                var objects = create.Groups["kind"].Value.Equals("TYPE", StringComparison.OrdinalIgnoreCase) ? _types : _tables;
                objects[schema + "." + table.Name] = table;
            }
        }

        public Table FindType(string schema, string name)
        {
            if (!_types.TryGetValue(schema + "." + name, out var type))
            {
                throw new SqlServerError(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
            }
            return type;
        }

        Table FindTable(Match statement)
        {
            var name = statement.Groups["schema"].Value + "." + statement.Groups["name"].Value;
            if (!_tables.TryGetValue(name, out var table))
            {
                throw new SqlServerError(208, $"Invalid object name '{name}'.");
            }
            return table;
        }

        static TableValue Rows(Match statement, Dictionary<string, object?> parameters)
        {
            return (TableValue)parameters[statement.Groups["rows"].Value]!;
        }

        static List<string> Names(string list)
        {
            return Name.Matches(list).Select(m => m.Groups[1].Value).ToList();
        }

        // Runs one statement; gives the rows that a SELECT returns (null for the others) and the rows it touched.
        public (ResultSet? Result, int Count) Execute(string sql, Dictionary<string, object?> parameters)
        {
            lock (this)
            {
                sql = sql.Trim();
                // Any statement that reads sys.table_types gets one ColumnName column listing the
                // named table type's columns, whatever else the query asks; SQL Server would run
                // the query as written.
                if (sql.Contains("FROM sys.table_types", StringComparison.OrdinalIgnoreCase))
                {
                    var result = new ResultSet(new List<Column> { new Column { Name = "ColumnName", Length = 128 } });
                    if (_types.TryGetValue($"{parameters.GetValueOrDefault("@schemaName")}.{parameters.GetValueOrDefault("@tableTypeName")}", out var type))
                    {
                        result.Rows.AddRange(type.Columns.Select(c => new object?[] { c.Name }));
                    }
                    return (result, result.Rows.Count);
                }
                var insert = Insert.Match(sql);
                if (insert.Success)
                {
                    var table = FindTable(insert);
                    var rows = Rows(insert, parameters);
                    var targets = Names(insert.Groups["columns"].Value).Select(table.IndexOf).ToList();
                    var sources = Names(insert.Groups["sources"].Value).Select(rows.Type.IndexOf).ToList();
                    // Only the first column marked PRIMARY KEY in its own definition counts. SQL
                    // Server would enforce a composite or table-level key as a whole.
                    var key = table.Columns.FindIndex(c => c.PrimaryKey);
                    var keys = new HashSet<object?>(table.Rows.Select(r => key < 0 ? null : r[key]));
                    var added = new List<object?[]>();
                    foreach (var source in rows.Rows)
                    {
                        var row = new object?[table.Columns.Count];
                        for (int i = 0; i < targets.Count; i++)
                        {
                            row[targets[i]] = Convert(source[sources[i]], table.Columns[targets[i]]);
                        }
                        if (key >= 0 && !keys.Add(row[key]))
                        {
                            throw new SqlServerError(2627, $"Violation of PRIMARY KEY constraint 'PK_{table.Name}'. Cannot insert duplicate key in object '{table.Schema}.{table.Name}'. The duplicate key value is ({row[key]}).");
                        }
                        added.Add(row);
                    }
                    table.Rows.AddRange(added);
                    return (null, added.Count);
                }
                var join = Join.Match(sql);
                if (join.Success)
                {
                    var table = FindTable(join);
                    var rows = Rows(join, parameters);
                    var key = table.IndexOf(join.Groups["key"].Value);
                    var rowKey = rows.Type.IndexOf(join.Groups["rowKey"].Value);
                    // Equals matches null to null and compares strings by exact content. SQL
                    // Server's = never matches NULL and follows the column's collation.
                    var pairs = (from b in rows.Rows from a in table.Rows where Equals(a[key], b[rowKey]) select (a, b)).ToList();
                    var head = join.Groups["head"].Value;
                    if (head == "DELETE a")
                    {
                        var deleted = pairs.Select(p => p.a).ToHashSet();
                        return (null, table.Rows.RemoveAll(deleted.Contains));
                    }
                    if (head.StartsWith("UPDATE a SET "))
                    {
                        // Only assignments of the form a.[x] = b.[y] are applied; any other
                        // assignment in the SET list is ignored, unlike on SQL Server.
                        var assignments = Regex.Matches(head, @"a\.\[([^\]]+)\] = b\.\[([^\]]+)\]")
                            .Select(m => (Target: table.IndexOf(m.Groups[1].Value), Source: rows.Type.IndexOf(m.Groups[2].Value))).ToList();
                        foreach (var (a, b) in pairs)
                        {
                            foreach (var assignment in assignments)
                            {
                                a[assignment.Target] = Convert(b[assignment.Source], table.Columns[assignment.Target]);
                            }
                        }
                        return (null, pairs.Count);
                    }
                    if (head.StartsWith("SELECT "))
                    {
                        var columns = Names(head).Select(table.IndexOf).ToList();
                        var result = new ResultSet(columns.Select(i => table.Columns[i]).ToList());
                        result.Rows.AddRange(pairs.Select(p => columns.Select(i => p.a[i]).ToArray()));
                        return (result, result.Rows.Count);
                    }
                }
                // Any statement of another shape is refused with error 102, even one that SQL
                // Server would run.
                throw new SqlServerError(102, $"The SQL Server stand-in does not run this statement: {sql}");
            }
        }

        // Converts a value to a column's type as SQL Server does: text to bigint, decimal and bit, and text within the length.
        public static object? Convert(object? value, Column column)
        {
            if (value is not string text)
            {
                return value;
            }
            try
            {
                switch (column.Type)
                {
                    case "bigint":
                        return long.Parse(text.Trim(), CultureInfo.InvariantCulture);
                    case "bit":
                        return bool.TryParse(text.Trim(), out var flag) ? flag : decimal.Parse(text.Trim(), CultureInfo.InvariantCulture) != 0;
                    case "decimal":
                        return SqlDecimal.ConvertToPrecScale(new SqlDecimal(decimal.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)), column.Precision, column.Scale).Value;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is SqlTruncateException)
            {
                throw new SqlServerError(8114, $"Error converting data type nvarchar to {column.Type}: '{text}'.");
            }
            if (column.Length >= 0 && text.Length > column.Length)
            {
                throw new SqlServerError(2628, $"String or binary data would be truncated in column '{column.Name}'. Truncated value: '{text.Substring(0, column.Length)}'.");
            }
            return text;
        }
    }

    // A table-valued parameter: its table type and its rows, already in the type's column types.
    public record TableValue(Table Type, List<object?[]> Rows);

    public record ResultSet(List<Column> Columns)
    {
        public List<object?[]> Rows { get; } = new List<object?[]>();
    }
}
