// Stand-in for SQL Server's query engine (no SQL Server runs on these machines and no registry
// serves one): an in-memory SQLite database that runs the T-SQL of Acesso.sql and of the library,
// and reports failures as SQL Server does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public enum SqlType { UniqueIdentifier, Bit, Int, NVarChar }

    /// <summary>A result set, or (Names null) the rows that a statement changed.</summary>
    public class SqlResult
    {
        public string[] Names;
        public SqlType[] Types;
        public List<object[]> Rows = new List<object[]>();
        public int RowsAffected;
    }

    /// <summary>An error as SQL Server reports it.</summary>
    public class SqlServerError : Exception
    {
        public SqlServerError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class SqlEngine
    {
        public const string DatabaseName = "Acesso";
        private const RegexOptions IgnoreCase = RegexOptions.IgnoreCase;

        private readonly SqliteConnection _db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, string> _procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Constraint> _constraints = new List<Constraint>();

        private class Constraint
        {
            public string Name, Kind, Table, Columns, RefTable, RefColumn;
        }

        public SqlEngine(string schema)
        {
            _db.Open();
            Run("PRAGMA foreign_keys = ON", null);
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | IgnoreCase))
                if (batch.Trim().Length > 0)
                    Execute(batch, null);
        }

        public List<SqlResult> CallProcedure(string name, IDictionary<string, object> parameters)
        {
            string body;
            lock (_db)
                if (!_procedures.TryGetValue(Translate(name), out body))
                    throw new SqlServerError(2812, string.Format("Could not find stored procedure '{0}'.", name));
            return Execute(body, parameters);
        }

        public List<SqlResult> Execute(string sql, IDictionary<string, object> parameters)
        {
            sql = Translate(sql);
            // SQL Server numbers rows only in a stated order; SQLite would take any.
            if (Regex.IsMatch(sql, @"\bROW_NUMBER\s*\(\s*\)\s*OVER\s*\((?!\s*ORDER\s+BY\b)", IgnoreCase))
                throw new SqlServerError(4112, "The function 'ROW_NUMBER' must have an OVER clause with ORDER BY.");
            lock (_db)
            {
                // A procedure is kept by name; its one statement runs when it is called.
                Match procedure = Regex.Match(sql, @"^CREATE\s+PROC(EDURE)?\s+(\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | IgnoreCase);
                // The parameter list between the name and AS is dropped, so declared parameter
                // types and default values do not apply, unlike in SQL Server.
                if (procedure.Success)
                {
                    _procedures[procedure.Groups[2].Value] = procedure.Groups[4].Value;
                    return new List<SqlResult>();
                }
                if (Regex.IsMatch(sql, @"^CREATE\s+TABLE", IgnoreCase))
                    sql = CreateTable(sql);
                try
                {
                    return Run(sql, parameters);
                }
                catch (SqliteException ex)
                {
                    throw Error(ex, sql);
                }
            }
        }

        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"^\s*(--.*\n\s*)*|\bdbo\.|\bWITH\s*\(\s*NOLOCK\s*\)", string.Empty, IgnoreCase).Trim().TrimEnd(';');
            // Only a TOP that opens the statement becomes LIMIT; a TOP in a subquery, TOP (@n) or
            // TOP ... PERCENT reaches SQLite as written.
            Match top = Regex.Match(sql, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", IgnoreCase);
            return top.Success ? "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        /// <summary>
        /// Only constraints written as CONSTRAINT name are recorded for error messages, and NOCASE
        /// folds only ASCII letters, whereas SQL Server's case-insensitive collations also fold
        /// accented letters such as Ç and ç.
        /// </summary>
        private string CreateTable(string sql)
        {
            string table = Regex.Match(sql, @"^CREATE\s+TABLE\s+(\w+)", IgnoreCase).Groups[1].Value;
            string pattern = @"CONSTRAINT\s+(\w+)\s+(PRIMARY\s+KEY|UNIQUE|FOREIGN\s+KEY)\s*\(([^)]*)\)(\s*REFERENCES\s+(\w+)\s*\(\s*(\w+)\s*\))?";
            foreach (Match c in Regex.Matches(sql, pattern, IgnoreCase))
            {
                _constraints.Add(new Constraint
                {
                    Name = c.Groups[1].Value,
                    Kind = Regex.Replace(c.Groups[2].Value.ToUpperInvariant(), @"\s+", " "),
                    Table = table,
                    Columns = Regex.Replace(c.Groups[3].Value.Trim(), @"\s*,\s*", ", "),
                    RefTable = c.Groups[5].Value,
                    RefColumn = c.Groups[6].Value
                });
            }
            // SQL Server's default collation compares text, GUIDs included, without case.
            return Regex.Replace(sql, @"\b(n?varchar\s*\(\s*\d+\s*\)|uniqueidentifier)", "$1 COLLATE NOCASE", IgnoreCase);
        }

        private List<SqlResult> Run(string sql, IDictionary<string, object> parameters)
        {
            var results = new List<SqlResult>();
            using (SqliteCommand command = _db.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters ?? new Dictionary<string, object>())
                    command.Parameters.AddWithValue(parameter.Key, Bind(parameter.Value));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Func<SqlType[]> types = () => Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetDataTypeName(i))).ToArray();
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        var result = new SqlResult
                        {
                            Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(),
                            Types = types()
                        };
                        while (reader.Read())
                        {
                            // A column without a declared type (count(*), ROW_NUMBER()) takes its value's type.
                            if (result.Rows.Count == 0)
                                result.Types = types();
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        results.Add(result);
                    } while (reader.NextResult());
                    // SQLite's reader gives one count for the whole command, so a single total
                    // follows the result sets, where SQL Server reports a count for each
                    // statement.
                    if (reader.RecordsAffected >= 0)
                        results.Add(new SqlResult { RowsAffected = reader.RecordsAffected });
                }
            }
            return results;
        }

        private static object Bind(object value)
        {
            if (value is Guid)
                return value.ToString();
            if (value is bool)
                return (bool)value ? 1 : 0;
            return value ?? DBNull.Value;
        }

        private static SqlType TypeOf(string declaredType)
        {
            // Any other declared type, datetime and decimal among them, is reported as NVarChar.
            switch (Regex.Match(declaredType, @"^\w*").Value.ToLowerInvariant())
            {
                case "uniqueidentifier": return SqlType.UniqueIdentifier;
                case "bit": return SqlType.Bit;
                case "int": case "integer": case "bigint": case "smallint": case "tinyint": return SqlType.Int;
                default: return SqlType.NVarChar;
            }
        }

        private Exception Error(SqliteException ex, string sql)
        {
            Constraint constraint;
            switch (ex.SqliteExtendedErrorCode)
            {
                case 1555: // SQLITE_CONSTRAINT_PRIMARYKEY
                case 2067: // SQLITE_CONSTRAINT_UNIQUE: "UNIQUE constraint failed: Table.Column1, Table.Column2"
                    Match failed = Regex.Match(ex.Message, @"failed: (\w+)\.([^']*)");
                    string table = failed.Groups[1].Value, columns = Regex.Replace(failed.Groups[2].Value, @"\w+\.", string.Empty);
                    constraint = _constraints.Find(c => c.Kind != "FOREIGN KEY" && Same(c.Table, table) && Same(c.Columns, columns));
                    // The message leaves out the sentence naming the duplicate key value that SQL
                    // Server appends.
                    if (constraint != null)
                        return new SqlServerError(2627, string.Format("Violation of {0} constraint '{1}'. Cannot insert duplicate key in object 'dbo.{2}'.",
                            constraint.Kind == "UNIQUE" ? "UNIQUE KEY" : constraint.Kind, constraint.Name, constraint.Table));
                    break;
                case 787: // SQLITE_CONSTRAINT_FOREIGNKEY names no constraint: find it by the statement's table.
                    Match statement = Regex.Match(sql, @"^(INSERT|UPDATE|DELETE)\s+(?:INTO\s+|FROM\s+)?(\w+)", IgnoreCase);
                    string verb = statement.Groups[1].Value.ToUpperInvariant(), target = statement.Groups[2].Value;
                    // If the table has more than one FOREIGN KEY (or, for DELETE, is referenced by
                    // more than one), the first one recorded is named, whereas SQL Server names
                    // the constraint that actually failed.
                    constraint = _constraints.Find(c => c.Kind == "FOREIGN KEY" && Same(verb == "DELETE" ? c.RefTable : c.Table, target));
                    if (constraint != null && verb == "DELETE")
                        return new SqlServerError(547, string.Format("The DELETE statement conflicted with the REFERENCE constraint \"{0}\". The conflict occurred in database \"{1}\", table \"dbo.{2}\", column '{3}'.",
                            constraint.Name, DatabaseName, constraint.Table, constraint.Columns));
                    if (constraint != null)
                        return new SqlServerError(547, string.Format("The {0} statement conflicted with the FOREIGN KEY constraint \"{1}\". The conflict occurred in database \"{2}\", table \"dbo.{3}\", column '{4}'.",
                            verb, constraint.Name, DatabaseName, constraint.RefTable, constraint.RefColumn));
                    break;
            }
            // Any other failure, including one on an unrecorded constraint, keeps SQLite's error
            // code and message rather than a SQL Server error number.
            return new SqlServerError(ex.SqliteErrorCode, ex.Message);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
