// Stand-in for SQL Server on SQLite: rewrites the T-SQL of the product's raw SQL into SQLite before it runs.
using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    /// <summary>
    /// Translates the T-SQL constructs the product uses: SELECT [DISTINCT] TOP n, TOP inside EXISTS(...),
    /// GETDATE(), GETUTCDATE() and IF [NOT] EXISTS(...) / IF OBJECT_ID('...') IS [NOT] NULL with BEGIN ... END and ELSE.
    /// Readers with a column declared DATETIMEOFFSET are wrapped so that column reads as DateTimeOffset.
    /// </summary>
    public class TSqlInterceptor : IDbCommandInterceptor
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex If = new Regex(@"^\s*IF\s+(NOT\s+)?", Options);
        private static readonly Regex Exists = new Regex(@"\GEXISTS\s*\(", Options);
        private static readonly Regex ObjectId = new Regex(@"\GOBJECT_ID\s*\(\s*'(?:\[?\w+\]?\.)?\[?(\w+)\]?'\s*\)\s+IS\s+(NOT\s+)?NULL", Options);
        private static readonly Regex BeginEnd = new Regex(@"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", Options);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", Options);
        private static readonly Regex ExistsTop = new Regex(@"(EXISTS\s*\(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*(?:\(\s*\d+\s*\)|\d+)", Options);
        private static readonly Regex GetDate = new Regex(@"\bGETDATE\s*\(\s*\)", Options);
        private static readonly Regex GetUtcDate = new Regex(@"\bGETUTCDATE\s*\(\s*\)", Options);
        /// <summary>
        /// GETDATE() becomes this text of the local time to the millisecond, whereas SQL Server
        /// returns a datetime value.
        /// </summary>
        private const string LocalNow = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        private const string UtcNow = "strftime('%Y-%m-%d %H:%M:%f','now')";
        /// <summary>
        /// A false IF with no ELSE runs this query, which returns an empty result set, whereas SQL
        /// Server executes nothing.
        /// </summary>
        private const string Nothing = "SELECT NULL WHERE 0";

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            Rewrite(command);
        }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
        }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            Rewrite(command);
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            var reader = interceptionContext.Result;
            if (command is SQLiteCommand && reader != null && DateTimeOffsetReader.HasOffsetColumn(reader))
            {
                interceptionContext.Result = new DateTimeOffsetReader(reader);
            }
        }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
            Rewrite(command);
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }

        private static void Rewrite(DbCommand command)
        {
            if (command is SQLiteCommand && !string.IsNullOrEmpty(command.CommandText))
            {
                command.CommandText = Translate(command, command.CommandText);
            }
        }

        /// <summary>
        /// Returns the SQLite form of a T-SQL statement; an IF is decided here by running its condition on the command's connection.
        /// </summary>
        private static string Translate(DbCommand command, string sql)
        {
            var condition = If.Match(sql);
            if (condition.Success)
            {
                return TranslateIf(command, sql, condition);
            }
            sql = ExistsTop.Replace(sql, "$1");
            sql = GetDate.Replace(sql, LocalNow);
            sql = GetUtcDate.Replace(sql, UtcNow);
            var top = Top.Match(sql);
            if (top.Success)
            {
                var limit = top.Groups[2].Success ? top.Groups[2].Value : top.Groups[3].Value;
                var rest = sql.Substring(top.Length).TrimEnd();
                var semicolon = rest.EndsWith(";");
                if (semicolon)
                {
                    rest = rest.Substring(0, rest.Length - 1).TrimEnd();
                }
                sql = top.Groups[1].Value + rest.TrimStart() + " LIMIT " + limit + (semicolon ? ";" : "");
            }
            return sql;
        }

        private static string TranslateIf(DbCommand command, string sql, Match condition)
        {
            var negate = condition.Groups[1].Success;
            var position = condition.Length;
            string test;
            var exists = Exists.Match(sql, position);
            var objectId = ObjectId.Match(sql, position);
            if (exists.Success)
            {
                var open = position + exists.Length - 1;
                var close = FindClose(sql, open);
                test = "SELECT EXISTS(" + Translate(command, sql.Substring(open + 1, close - open - 1)) + ")";
                position = close + 1;
            }
            else if (objectId.Success)
            {
                // The schema part of the name is dropped and any sqlite_master entry with that
                // name counts, whereas SQL Server's OBJECT_ID looks the name up within its schema.
                test = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE name = '" + objectId.Groups[1].Value + "')";
                negate ^= !objectId.Groups[2].Success;
                position += objectId.Length;
            }
            else
            {
                // Only EXISTS(...) and OBJECT_ID(...) IS [NOT] NULL conditions are handled,
                // whereas SQL Server accepts any boolean expression after IF.
                throw new NotSupportedException("T-SQL IF condition not translated: " + sql);
            }

            var body = sql.Substring(position);
            var elseIndex = FindElse(body);
            // The condition runs as a separate command while the text is being translated, so the
            // branch is chosen before the statement executes, unlike SQL Server, which evaluates
            // the IF as part of the batch.
            var branch = Evaluate(command, test) != negate
                ? (elseIndex < 0 ? body : body.Substring(0, elseIndex))
                : (elseIndex < 0 ? Nothing : body.Substring(elseIndex + 4));
            var block = BeginEnd.Match(branch);
            if (block.Success)
            {
                branch = block.Groups[1].Value;
            }
            return Translate(command, branch.Trim());
        }

        private static bool Evaluate(DbCommand command, string test)
        {
            using (var check = command.Connection.CreateCommand())
            {
                check.Transaction = command.Transaction;
                check.CommandText = test;
                foreach (DbParameter parameter in command.Parameters)
                {
                    check.Parameters.Add(((ICloneable)parameter).Clone());
                }
                return Convert.ToInt64(check.ExecuteScalar()) != 0;
            }
        }

        // Index of the parenthesis that closes the one at 'open', skipping quoted text.
        private static int FindClose(string sql, int open)
        {
            var depth = 0;
            for (var i = open; i < sql.Length; i++)
            {
                i = SkipQuoted(sql, i);
                if (sql[i] == '(')
                {
                    depth++;
                }
                else if (sql[i] == ')' && --depth == 0)
                {
                    return i;
                }
            }
            throw new NotSupportedException("Unbalanced parentheses in: " + sql);
        }

        // Index of the ELSE keyword outside parentheses and quoted text, or -1.
        private static int FindElse(string sql)
        {
            var depth = 0;
            for (var i = 0; i < sql.Length; i++)
            {
                i = SkipQuoted(sql, i);
                if (sql[i] == '(')
                {
                    depth++;
                }
                else if (sql[i] == ')')
                {
                    depth--;
                }
                else if (depth == 0 && string.Compare(sql, i, "ELSE", 0, 4, StringComparison.OrdinalIgnoreCase) == 0
                    && (i == 0 || !IsWordChar(sql[i - 1])) && (i + 4 == sql.Length || !IsWordChar(sql[i + 4])))
                {
                    return i;
                }
            }
            return -1;
        }

        // For a quote ('...', "..." or [...]) at i, the index of its closing character; else i.
        private static int SkipQuoted(string sql, int i)
        {
            var end = sql[i] == '\'' ? '\'' : sql[i] == '"' ? '"' : sql[i] == '[' ? ']' : '\0';
            if (end == '\0')
            {
                return i;
            }
            var close = sql.IndexOf(end, i + 1);
            return close < 0 ? sql.Length - 1 : close;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
