// Stands in for DataDirect's ADO.NET provider for Oracle (DDTek.Oracle): the classes and members that
// DataRun calls, handing the work on to PostgreSQL through Npgsql. What the callers rely on from Oracle is
// done here: :NAME parameters bound by name, SYSDATE, '' as NULL, untyped parameters converted by the
// server, stored procedures called with named arguments, result column names in upper case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DDTek.Oracle
{
    public class OracleConnection
    {
        internal readonly NpgsqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(ToNpgsql(connectionString));
        }

        public ConnectionState State => Inner.State;
        public void Open() => Inner.Open();
        public void Close() => Inner.Close();
        public OracleTransaction BeginTransaction() => new OracleTransaction(Inner.BeginTransaction());
        public OracleCommand CreateCommand() => new OracleCommand(null, this);

        // "Host=..;Port=..;User ID=..;Password=..;Service Name=.." -> Npgsql's, the service name as database
        static string ToNpgsql(string connectionString)
        {
            var oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var b = new NpgsqlConnectionStringBuilder();
            foreach (string key in oracle.Keys)
            {
                string v = oracle[key].ToString();
                switch (key.Replace(" ", "").ToLowerInvariant())
                {
                    case "host": b.Host = v; break;
                    case "port": b.Port = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "userid": b.Username = v; break;
                    case "password": b.Password = v; break;
                    case "servicename": b.Database = v; break;
                }
            }
            return b.ConnectionString;
        }
    }

    public class OracleTransaction
    {
        internal readonly NpgsqlTransaction Inner;
        internal OracleTransaction(NpgsqlTransaction inner) { Inner = inner; }
        public void Commit() => Inner.Commit();
        public void Rollback() => Inner.Rollback();
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class OracleParameterCollection : List<OracleParameter> { }

    public class OracleCommand
    {
        public OracleCommand() { }

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public bool BindByName { get; set; } // parameters are always bound by name here
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();
        public OracleTransaction Transaction { get; set; }

        public int ExecuteNonQuery() => Build().ExecuteNonQuery();
        public object ExecuteScalar() => Build().ExecuteScalar();
        public OracleDataReader ExecuteReader(CommandBehavior behavior) => new OracleDataReader(Build().ExecuteReader(behavior));

        // The Npgsql command: SQL translated, each placeholder its own parameter (so PostgreSQL infers its
        // type where it stands), values sent untyped as text for the server to convert
        NpgsqlCommand Build()
        {
            var c = new NpgsqlCommand { Connection = Connection.Inner, Transaction = Transaction?.Inner };
            var names = new List<string>();
            if (CommandType == CommandType.StoredProcedure)
            {
                var args = new List<string>();
                foreach (OracleParameter p in Parameters)
                {
                    names.Add(p.ParameterName.TrimStart(':'));
                    args.Add(names[names.Count - 1] + " => @p" + (names.Count - 1));
                }
                c.CommandText = "call " + CommandText + "(" + string.Join(", ", args) + ")";
            }
            else c.CommandText = Translate(CommandText, names);
            for (int k = 0; k < names.Count; k++)
            {
                OracleParameter p = Parameters.Find(x => string.Equals(x.ParameterName.TrimStart(':'), names[k], StringComparison.OrdinalIgnoreCase));
                // A placeholder with no parameter of that name fails here with an
                // InvalidOperationException that carries Oracle's ORA-01008 text. The provider
                // reports database errors as its own OracleException, so a catch for that type
                // does not take this one.
                if (p == null) throw new InvalidOperationException("ORA-01008: not all variables bound (:" + names[k] + ")");
                c.Parameters.Add(new NpgsqlParameter("p" + k, NpgsqlDbType.Unknown) { Value = AsText(p.Value) });
            }
            return c;
        }

        // A value as PostgreSQL text input; null and '' are NULL, as in Oracle
        internal static object AsText(object v)
        {
            if (v == null || v is DBNull || v as string == "") return DBNull.Value;
            if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // Outside quotes: :NAME -> @pN (names[N] = NAME), SYSDATE -> localtimestamp, the empty literal '' -> NULL
        static string Translate(string sql, List<string> names)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                char ch = sql[i];
                if (ch == '\'' || ch == '"')
                {
                    int j = i + 1; // to the closing quote; a doubled quote stays inside
                    while (j < sql.Length && !(sql[j] == ch && (j + 1 == sql.Length || sql[j + 1] != ch)))
                        j += sql[j] == ch ? 2 : 1;
                    if (ch == '\'' && j == i + 1) sb.Append("NULL");
                    else sb.Append(sql, i, Math.Min(j + 1, sql.Length) - i);
                    i = j + 1;
                }
                else if (char.IsLetter(ch) || ch == '_')
                {
                    int j = WordEnd(sql, i);
                    string word = sql.Substring(i, j - i);
                    // SYSDATE becomes localtimestamp, which keeps fractions of a second and
                    // follows the PostgreSQL session's time zone. Oracle's SYSDATE is a DATE in
                    // whole seconds on the database server's clock, so equality tests against
                    // stored times can come out differently.
                    sb.Append(string.Equals(word, "SYSDATE", StringComparison.OrdinalIgnoreCase) ? "localtimestamp" : word);
                    i = j;
                }
                else if (ch == ':' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_') && (i == 0 || sql[i - 1] != ':'))
                {
                    int j = WordEnd(sql, i + 1);
                    names.Add(sql.Substring(i + 1, j - i - 1));
                    sb.Append("@p" + (names.Count - 1));
                    i = j;
                }
                else sb.Append(sql[i++]);
            }
            return sb.ToString();
        }

        static int WordEnd(string sql, int j)
        {
            while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || "_$#".IndexOf(sql[j]) >= 0)) j++;
            return j;
        }
    }

    public class OracleDataAdapter
    {
        readonly OracleCommand command;
        public OracleDataAdapter(OracleCommand selectCommand) { command = selectCommand; }

        // Adds the first result as a table, column names as the reader gives them (upper case)
        public int Fill(DataSet dataSet)
        {
            var table = new DataTable(dataSet.Tables.Count == 0 ? "Table" : "Table" + dataSet.Tables.Count);
            using (OracleDataReader r = command.ExecuteReader(CommandBehavior.Default))
            {
                for (int i = 0; i < r.FieldCount; i++)
                {
                    string name = r.GetName(i), unique = name;
                    for (int k = 1; table.Columns.Contains(unique); k++) unique = name + k;
                    table.Columns.Add(unique, r.GetFieldType(i));
                }
                var values = new object[r.FieldCount];
                while (r.Read())
                {
                    r.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }
    }

    // Npgsql's reader, with column names in upper case as Oracle reports unquoted names
    public class OracleDataReader : DbDataReader
    {
        readonly NpgsqlDataReader r;
        internal OracleDataReader(NpgsqlDataReader reader) { r = reader; }

        /// <summary>
        /// Every name is upper-cased, including aliases quoted in lower or mixed case, which Oracle
        /// returns exactly as quoted: a column selected as "code" is CODE here and code there.
        /// </summary>
        public override string GetName(int i) => r.GetName(i).ToUpperInvariant();
        public override int GetOrdinal(string name) => r.GetOrdinal(name);
        public override object this[int i] => r[i];
        public override object this[string name] => r[name];
        public override int FieldCount => r.FieldCount;
        public override bool HasRows => r.HasRows;
        public override bool IsClosed => r.IsClosed;
        public override int RecordsAffected => r.RecordsAffected;
        public override int Depth => r.Depth;
        public override bool Read() => r.Read();
        public override bool NextResult() => r.NextResult();
        public override void Close() => r.Close();
        public override bool IsDBNull(int i) => r.IsDBNull(i);
        public override object GetValue(int i) => r.GetValue(i);
        public override int GetValues(object[] values) => r.GetValues(values);
        public override Type GetFieldType(int i) => r.GetFieldType(i);
        public override string GetDataTypeName(int i) => r.GetDataTypeName(i);
        public override bool GetBoolean(int i) => r.GetBoolean(i);
        public override byte GetByte(int i) => r.GetByte(i);
        public override long GetBytes(int i, long at, byte[] buffer, int offset, int length) => r.GetBytes(i, at, buffer, offset, length);
        public override char GetChar(int i) => r.GetChar(i);
        public override long GetChars(int i, long at, char[] buffer, int offset, int length) => r.GetChars(i, at, buffer, offset, length);
        public override DateTime GetDateTime(int i) => r.GetDateTime(i);
        public override decimal GetDecimal(int i) => r.GetDecimal(i);
        public override double GetDouble(int i) => r.GetDouble(i);
        public override float GetFloat(int i) => r.GetFloat(i);
        public override Guid GetGuid(int i) => r.GetGuid(i);
        public override short GetInt16(int i) => r.GetInt16(i);
        public override int GetInt32(int i) => r.GetInt32(i);
        public override long GetInt64(int i) => r.GetInt64(i);
        public override string GetString(int i) => r.GetString(i);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }

    public class OracleBulkCopy : IDisposable
    {
        readonly string connectionString;
        public OracleBulkCopy(string connectionString) { this.connectionString = connectionString; }

        // WriteToServer opens and closes its own connection: nothing is held between calls
        public void Dispose() { }

        public Dictionary<string, string> ColumnMappings { get; } = new Dictionary<string, string>(); // source -> destination
        public int BulkCopyTimeout { get; set; }
        public int BatchSize { get; set; }
        public string DestinationTableName { get; set; }

        // COPY of the mapped columns; text input, so strings land in number and date columns too
        public void WriteToServer(DataTable table)
        {
            var conn = new OracleConnection(connectionString);
            conn.Open();
            try
            {
                string copy = "COPY " + DestinationTableName + " (" + string.Join(",", ColumnMappings.Values) + ") FROM STDIN";
                using (var w = conn.Inner.BeginTextImport(copy))
                    foreach (DataRow row in table.Rows)
                    {
                        var fields = new List<string>();
                        foreach (string source in ColumnMappings.Keys)
                        {
                            object v = OracleCommand.AsText(row[source]);
                            fields.Add(v is string s ? s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r") : "\\N");
                        }
                        w.Write(string.Join("\t", fields) + "\n");
                    }
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
