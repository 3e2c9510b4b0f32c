// Part of the SQL Server stand-in: turns the T-SQL forms that IMS_Srv uses into SQLite. It covers
// those forms only: TOP n, isnull, convert(int, x) and convert(varchar (n), x, style), select-list
// aliases name=expr, + joining strings, DELETE T FROM T JOIN ..., INSERT INTO T (cols) (SELECT ...)
// and int identity(1,1).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public static class TSql
    {
        static readonly string[] StringFunctions = { "substring", "substr", "left", "right", "ltrim", "rtrim", "upper", "lower", "replace" };

        /// <summary>
        /// Splits a batch into statements at ';', each as a token tree: a parenthesised group is a
        /// nested List&lt;object&gt;, every other token a string.
        /// </summary>
        public static List<List<object>> Split(string sql)
        {
            int pos = 0;
            List<object> all = Parse(sql, ref pos);
            List<List<object>> statements = new List<List<object>>();
            List<object> current = new List<object>();
            foreach (object t in all)
            {
                if (";".Equals(t))
                {
                    if (current.Count > 0) statements.Add(current);
                    current = new List<object>();
                }
                else
                {
                    current.Add(t);
                }
            }
            if (current.Count > 0) statements.Add(current);
            return statements;
        }

        public static bool Is(object token, string word)
        {
            string s = token as string;
            return s != null && string.Equals(s, word, StringComparison.OrdinalIgnoreCase);
        }

        static List<object> Parse(string sql, ref int pos)
        {
            List<object> tokens = new List<object>();
            while (pos < sql.Length)
            {
                char c = sql[pos];
                if (char.IsWhiteSpace(c))
                {
                    pos++;
                }
                else if (c == '-' && pos + 1 < sql.Length && sql[pos + 1] == '-')
                {
                    while (pos < sql.Length && sql[pos] != '\n') pos++;
                }
                else if (c == '(')
                {
                    pos++;
                    tokens.Add(Parse(sql, ref pos));
                }
                else if (c == ')')
                {
                    pos++;
                    return tokens;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && pos + 1 < sql.Length && sql[pos + 1] == '\''))
                {
                    int start = c == '\'' ? pos : pos + 1;
                    pos = start + 1;
                    while (pos < sql.Length)
                    {
                        if (sql[pos] == '\'' && pos + 1 < sql.Length && sql[pos + 1] == '\'') pos += 2;
                        else if (sql[pos] == '\'') break;
                        else pos++;
                    }
                    pos++;
                    tokens.Add(sql.Substring(start, Math.Min(pos, sql.Length) - start));
                }
                else if (c == '[')
                {
                    int end = sql.IndexOf(']', pos);
                    tokens.Add(sql.Substring(pos, end - pos + 1));
                    pos = end + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    int start = pos;
                    while (pos < sql.Length && (char.IsLetterOrDigit(sql[pos]) || "_@#$.".IndexOf(sql[pos]) >= 0 || (sql[pos] == '*' && sql[pos - 1] == '.'))) pos++;
                    tokens.Add(sql.Substring(start, pos - start));
                }
                else
                {
                    string two = pos + 1 < sql.Length ? sql.Substring(pos, 2) : "";
                    if (two == ">=" || two == "<=" || two == "<>" || two == "!=" || two == "||")
                    {
                        tokens.Add(two);
                        pos += 2;
                    }
                    else
                    {
                        tokens.Add(c.ToString());
                        pos++;
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// One T-SQL statement as SQLite text.
        /// </summary>
        public static string ToSqlite(List<object> statement)
        {
            return Write(Translate(statement));
        }

        static string Write(List<object> tokens)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object t in tokens)
            {
                if (sb.Length > 0) sb.Append(' ');
                List<object> group = t as List<object>;
                sb.Append(group != null ? "(" + Write(group) + ")" : (string)t);
            }
            return sb.ToString();
        }

        static List<object> Translate(List<object> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i] is List<object>) l[i] = Translate((List<object>)l[i]);
            }

            for (int i = 0; i + 1 < l.Count; i++)
            {
                List<object> args = l[i + 1] as List<object>;
                if (args == null) continue;
                if (Is(l[i], "isnull"))
                {
                    l[i] = "ifnull";
                }
                else if (Is(l[i], "convert"))
                {
                    List<List<object>> parts = SplitAt(args, ",");
                    List<object> expr = parts[1];
                    if (Is(parts[0][0], "int"))
                    {
                        // The project converts money columns, which SQL Server rounds to int.
                        l[i] = "CAST";
                        // Here round applies to every int conversion. SQL Server's convert(int,
                        // ...) truncates a float, so 2.7 gives 2 there but 3 here.
                        l[i + 1] = new List<object> { "round", expr, "AS", "INTEGER" };
                    }
                    else if (parts[0].Count > 1)
                    {
                        l[i] = "substr";
                        // The style argument is dropped, and x is only cut to n characters. SQL
                        // Server uses the style to format a date or number as text first, so dates
                        // come out here in the form SQLite stores them.
                        l[i + 1] = new List<object>(expr) { ",", "1", ",", ((List<object>)parts[0][1])[0] };
                    }
                    else
                    {
                        l[i] = "CAST";
                        l[i + 1] = new List<object>(expr) { "AS", "TEXT" };
                    }
                }
                else if (Is(l[i], "identity") && i > 0 && Is(l[i - 1], "int"))
                {
                    l.RemoveRange(i - 1, 3);
                    l.InsertRange(i - 1, new object[] { "INTEGER", "PRIMARY", "KEY", "AUTOINCREMENT" });
                }
            }

            for (int i = 1; i + 1 < l.Count; i++)
            {
                // SQL Server picks concatenation from the operand types. Here + becomes || only
                // beside a string literal or a listed string function, so SQLite adds two text
                // columns joined by + as numbers.
                if ("+".Equals(l[i]) && (IsString(l, i - 1, true) || IsString(l, i + 1, false)))
                {
                    l[i] = "||";
                }
            }

            if (l.Count > 0 && Is(l[0], "select"))
            {
                return Select(l);
            }
            if (l.Count > 0 && Is(l[0], "insert") && l[l.Count - 1] is List<object>)
            {
                List<object> last = (List<object>)l[l.Count - 1];
                if (last.Count > 0 && Is(last[0], "select"))
                {
                    l.RemoveAt(l.Count - 1);
                    l.AddRange(last);
                }
            }
            if (l.Count > 3 && Is(l[0], "delete") && !Is(l[1], "from") && Is(l[2], "from"))
            {
                // T is used as the table name in DELETE FROM, so it must be the table itself. SQL
                // Server also accepts an alias declared in the FROM clause.
                List<object> inner = new List<object> { "SELECT", l[1] + ".rowid", "FROM" };
                inner.AddRange(l.Skip(3));
                return new List<object> { "DELETE", "FROM", l[1], "WHERE", "rowid", "IN", inner };
            }
            return l;
        }

        static bool IsString(List<object> l, int i, bool left)
        {
            string s = l[i] as string;
            if (s != null && s.StartsWith("'")) return true;
            int name = left ? i - 1 : i;
            if (left && !(l[i] is List<object>)) return false;
            return name >= 0 && StringFunctions.Any(f => Is(l[name], f));
        }

        static List<object> Select(List<object> l)
        {
            int start = 1;
            if (start < l.Count && Is(l[start], "distinct")) start++;
            if (start + 1 < l.Count && Is(l[start], "top"))
            {
                object n = l[start + 1];
                l.RemoveRange(start, 2);
                l.Add("LIMIT");
                l.Add(n);
            }
            int end = start;
            while (end < l.Count && !Is(l[end], "from")) end++;

            List<object> columns = new List<object>();
            foreach (List<object> item in SplitAt(l.GetRange(start, end - start), ","))
            {
                if (columns.Count > 0) columns.Add(",");
                string alias = item[0] as string;
                if (item.Count > 2 && "=".Equals(item[1]) && alias != null && (char.IsLetter(alias[0]) || alias[0] == '_'))
                {
                    columns.AddRange(item.Skip(2));
                    columns.Add("AS");
                    columns.Add(alias);
                }
                else
                {
                    columns.AddRange(item);
                }
            }
            l.RemoveRange(start, end - start);
            l.InsertRange(start, columns);
            return l;
        }

        static List<List<object>> SplitAt(List<object> l, string separator)
        {
            List<List<object>> parts = new List<List<object>> { new List<object>() };
            foreach (object t in l)
            {
                if (separator.Equals(t)) parts.Add(new List<object>());
                else parts[parts.Count - 1].Add(t);
            }
            return parts;
        }
    }
}
