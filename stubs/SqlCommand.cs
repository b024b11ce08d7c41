// Stand-in for SqlCommand, SqlParameter and SqlDataReader of SQL Server's System.Data.SqlClient
// provider (see SqlConnection.cs). It runs the statement forms that the programs send, taken
// apart from their text: SELECT TOP(n) <list> FROM table [WHERE column = 'text'] and
// INSERT INTO table [(columns)] [OUTPUT <list>] VALUES (<values>); any other statement throws.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+TOP\s*\(\s*(?<top>\d+)\s*\)\s+(?<list>.+?)\s+FROM\s+(?:\w+\.)?(?<table>\w+)" +
            @"(?:\s+WHERE\s+(?<column>\w+)\s*=\s*'(?<text>[^']*)')?\s*$", Options);
        private static readonly Regex Insert = new Regex(
            @"^\s*INSERT\s+INTO\s+(?:\w+\.)?(?<table>\w+)\s*(?:\((?<columns>[^)]*)\))?\s*" +
            @"(?:OUTPUT\s+(?<list>.+?)\s+)?VALUES\s*\((?<values>.*)\)\s*$", Options);
        private static readonly Regex Values = new Regex(
            @"^(?:\s*(?:(?<value>'[^']*')|(?<value>newid)\s*\(\s*\)|(?<value>@\w+)|" +
            @"CAST\s*\(\s*(?<value>'[^']*')\s+AS\s+varbinary\s*\(\s*max\s*\)\s*\))\s*(?:,|$))+$", Options);

        public SqlCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public SqlCommand(string cmdText, SqlConnection connection)
            : this(cmdText)
        {
            Connection = connection;
        }

        public string CommandText { get; set; }

        public SqlConnection Connection { get; set; }

        /// <summary>
        /// This stub ignores the property: inserts follow Connection.Transaction instead. The real
        /// SqlCommand throws InvalidOperationException when its connection has a pending local
        /// transaction and this property is not set to it.
        /// </summary>
        public SqlTransaction Transaction { get; set; }

        public List<SqlParameter> Parameters { get; } = new List<SqlParameter>();

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(Execute());
        }

        public object ExecuteScalar()
        {
            // An INSERT without OUTPUT yields one empty item array, so row[0] throws
            // IndexOutOfRangeException here, while the real ExecuteScalar returns null when there
            // is no result.
            return Execute().Select(row => row[0]).FirstOrDefault();
        }

        /// <summary>
        /// A SELECT returns the number of rows selected here, while the real ExecuteNonQuery
        /// returns -1 for it.
        /// </summary>
        public int ExecuteNonQuery()
        {
            return Execute().Count;
        }

        public void Dispose()
        {
        }

        // Runs the statement and gives its rows: those selected, or the one inserted.
        private List<object[]> Execute()
        {
            Match match = Select.Match(CommandText);
            if (match.Success)
            {
                IEnumerable<string> rows = Directory.GetDirectories(Table(match))
                    .Where(row => !Path.GetFileName(row).Contains('.'))
                    .OrderBy(row => row, StringComparer.Ordinal);
                if (match.Groups["column"].Success)
                {
                    byte[] text = Encoding.UTF8.GetBytes(match.Groups["text"].Value);
                    // The match is exact, byte for byte on UTF-8, so case and trailing spaces
                    // count. SQL Server compares by the column's collation.
                    rows = rows.Where(row => Value(row, match.Groups["column"].Value) is byte[] value && value.SequenceEqual(text));
                }
                return rows.Take(int.Parse(match.Groups["top"].Value, CultureInfo.InvariantCulture))
                    .Select(row => Items(match, row)).ToList();
            }

            match = Insert.Match(CommandText);
            Match values = Values.Match(match.Groups["values"].Value);
            if (!match.Success || !values.Success)
            {
                throw new NotSupportedException("Statement not supported: " + CommandText);
            }
            string table = Table(match);
            string[] columns = match.Groups["columns"].Success
                ? match.Groups["columns"].Value.Split(',')
                : File.ReadAllLines(Path.Combine(table, "columns"));
            if (columns.Length != values.Groups["value"].Captures.Count)
            {
                throw new InvalidOperationException("The number of values does not match the number of columns.");
            }

            // A new row takes the next number; until its transaction commits it stands under a
            // name tagged with the transaction's context.
            int number = Directory.GetDirectories(table)
                .Select(row => int.TryParse(Path.GetFileName(row).Split('.')[0], out int n) ? n : 0)
                .DefaultIfEmpty().Max() + 1;
            string newRow = Path.Combine(table, number.ToString(CultureInfo.InvariantCulture));
            if (Connection.Transaction != null)
            {
                newRow += SqlTransaction.Suffix(Connection.Transaction.Context);
            }
            Directory.CreateDirectory(newRow);
            for (int i = 0; i < columns.Length; i++)
            {
                byte[] bytes = Bytes(values.Groups["value"].Captures[i].Value);
                if (bytes != null)
                {
                    File.WriteAllBytes(Path.Combine(newRow, columns[i].Trim()), bytes);
                }
            }
            return new List<object[]> { match.Groups["list"].Success ? Items(match, newRow) : new object[0] };
        }

        private string Table(Match match)
        {
            return Path.Combine(Connection.Folder, match.Groups["table"].Value);
        }

        // A value's bytes, or DBNull where the row has no file for the column.
        private static object Value(string row, string column)
        {
            string file = Path.Combine(row, column);
            return File.Exists(file) ? File.ReadAllBytes(file) : DBNull.Value;
        }

        // The bytes that a value of the VALUES list stores: text as UTF-8; null for NULL.
        private byte[] Bytes(string value)
        {
            if (value.StartsWith("'", StringComparison.Ordinal))
            {
                return Encoding.UTF8.GetBytes(value.Substring(1, value.Length - 2));
            }
            if (value.StartsWith("@", StringComparison.Ordinal))
            {
                object parameter = Parameters.Single(p => p.ParameterName == value).Value;
                return parameter == null || parameter is DBNull
                    ? null
                    : parameter as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(parameter, CultureInfo.InvariantCulture));
            }
            return Encoding.UTF8.GetBytes(Guid.NewGuid().ToString());
        }

        // The items of a SELECT or OUTPUT list for one row.
        private object[] Items(Match match, string row)
        {
            return match.Groups["list"].Value.Split(',').Select(item =>
            {
                item = Regex.Replace(item.Trim(), @"^Inserted\.", "", RegexOptions.IgnoreCase);
                Match pathName = Regex.Match(item, @"^(\w+)\.PathName\s*\(\s*\)$", RegexOptions.IgnoreCase);
                if (pathName.Success)
                {
                    return Path.Combine(row, pathName.Groups[1].Value);
                }
                if (Regex.IsMatch(item, @"^GET_FILESTREAM_TRANSACTION_CONTEXT\s*\(\s*\)$", RegexOptions.IgnoreCase))
                {
                    return (object)Connection.Transaction?.Context ?? DBNull.Value;
                }
                if (Regex.IsMatch(item, @"^\w+$"))
                {
                    return Value(row, item);
                }
                throw new NotSupportedException("List item not supported: " + item);
            }).ToArray();
        }
    }

    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }

        public object Value { get; }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly List<object[]> rows;
        private int current = -1;

        internal SqlDataReader(List<object[]> rows)
        {
            this.rows = rows;
        }

        public bool Read()
        {
            return ++current < rows.Count;
        }

        public object GetValue(int i)
        {
            return rows[current][i];
        }

        public string GetString(int i)
        {
            // Column values come back as byte[] from Value, so this cast works only for PathName
            // items. The real provider returns text columns as strings.
            return (string)GetValue(i);
        }

        public void Dispose()
        {
        }
    }
}
