// Stand-in for the host platform: its database service, on one SQLite file, translating the platform's SQL dialect.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS
{
    public enum KDDbType
    {
        String,
        AnsiString,
        Int32,
        Int64,
        Decimal,
        DateTime,
        Boolean
    }

    public class SqlParam
    {
        public SqlParam() { }

        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            CustemDbType = type;
            Value = value;
        }

        public string Name { get; set; }
        public KDDbType CustemDbType { get; set; }
        public object Value { get; set; }
    }

    /// <summary>The host database: a SQLite file whose schema is every Sql/*.sql file of the output folder.</summary>
    public static class HostDatabase
    {
        public static string FilePath { get; private set; }

        public static void Open(string filePath)
        {
            FilePath = Path.GetFullPath(filePath);
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Sql"), "*.sql").OrderBy(f => f))
            {
                using (var conn = Connect())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = File.ReadAllText(file);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static SqliteConnection Connect()
        {
            var conn = new SqliteConnection("Data Source=" + FilePath + ";Pooling=False");
            conn.Open();
            return conn;
        }

        public static SqliteCommand Command(SqliteConnection conn, string sql, IEnumerable<SqlParam> parameters)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = Translate(sql);
            foreach (var p in parameters ?? Enumerable.Empty<SqlParam>())
            {
                object value = p.Value;
                if (value is decimal) value = (double)(decimal)value;
                if (value is bool) value = (bool)value ? "1" : "0";
                cmd.Parameters.AddWithValue(p.Name, value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>The platform's dialect as the files write it, in SQLite's words.</summary>
        public static string Translate(string sql)
        {
            // Only these three forms are rewritten for SQLite; any other dialect-specific
            // statement reaches SQLite as written.
            sql = Regex.Replace(sql, @"IF\s+NOT\s+EXISTS\s*\(\s*SELECT\s+1\s+FROM\s+KSQL_\w+\s+WHERE[^)]*\)\s*CREATE\s+(INDEX|TABLE)",
                "CREATE $1 IF NOT EXISTS", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"EXEC\s+P_ALTERPK\s+'(\w+)'\s*,\s*'(\w+)'\s*,\s*'([\w,]+)'\s*,\s*'\d'",
                "CREATE UNIQUE INDEX IF NOT EXISTS $1 ON $2 ($3)", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"GETDATE\(\)", "(datetime('now','localtime'))", RegexOptions.IgnoreCase);
        }

        public static T ConvertTo<T>(object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(DateTime) && value is string)
            {
                return (T)(object)DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            }
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public static class DataReaderExtension
    {
        public static T GetValue<T>(this IDataReader reader, string name)
        {
            return HostDatabase.ConvertTo(reader[name], default(T));
        }
    }

    public static class DBReaderUtils
    {
        public static string GetString(IDataReader reader, string name)
        {
            return HostDatabase.ConvertTo<string>(reader[name], null);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>
    /// Every method here ignores ctx and opens its own connection to the single SQLite file. So
    /// DBId does not choose a database, as it does on the platform, and no two calls share a
    /// connection or transaction.
    /// </summary>
    public static class DBServiceHelper
    {
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            using (var conn = HostDatabase.Connect())
            using (var cmd = HostDatabase.Command(conn, sql, paramList))
            {
                return HostDatabase.ConvertTo(cmd.ExecuteScalar(), defaultValue);
            }
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paramList = null)
        {
            using (var conn = HostDatabase.Connect())
            using (var cmd = HostDatabase.Command(conn, sql, paramList))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static void ExecuteBatch(Context ctx, List<string> sqlList)
        {
            foreach (var sql in sqlList)
            {
                Execute(ctx, sql);
            }
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList = null)
        {
            var conn = HostDatabase.Connect();
            var cmd = HostDatabase.Command(conn, sql, paramList);
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> paramList = null)
        {
            var table = new DataTable();
            using (var reader = ExecuteReader(ctx, sql, paramList))
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            var set = new DataSet();
            set.Tables.Add(table);
            return set;
        }

        /// <summary>Returns count new unique strings of word characters from the sequence table.</summary>
        public static string[] GetSequenceString(Context ctx, int count)
        {
            var result = new string[count];
            for (int i = 0; i < count; i++)
            {
                // Each string is 100000 plus the new row id of the sequence table, so the first
                // call on an empty table gives "100001".
                result[i] = (100000 + ExecuteScalar<long>(ctx, "INSERT INTO T_HOST_SEQUENCE DEFAULT VALUES; SELECT last_insert_rowid()", 0)).ToString();
            }
            return result;
        }
    }
}
