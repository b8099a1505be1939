// Stand-in for SharePoint Online search, kept in memory: the Keyword Query Language of QueryText (terms, "phrases",
// trailing * wildcards, property:value, property:"value", = <> < > <= >=, value1..value2 ranges, AND, OR, NOT, -
// exclusion, + and parentheses) and the FQL of refinement filters (and(...), or(...), not(...), property:"value" with
// plain or "ǂǂ"-hex refinement tokens), matched on the managed properties of a search document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.SharePoint
{
    internal static class KeywordQueryLanguage
    {
        private static readonly Regex Restriction = new Regex(@"\G(?:""(?<name>[^""]+)""|(?<name>[A-Za-z_][\w\-\.]*))\s*(?<op><>|>=|<=|:|=|<|>)\s*");
        private static readonly Regex Word = new Regex(@"[\p{L}\p{N}]+");
        private static readonly Regex OwsSuffix = new Regex(@"^(.+)OWS[A-Z]+$");

        /// <summary>The condition of a KQL query text; an empty query matches every document.</summary>
        public static Func<IDictionary<string, object>, bool> Parse(string queryText)
        {
            var tokens = Lex(queryText ?? "");
            int position = 0;
            if (tokens.Count == 0)
            {
                return document => true;
            }
            var condition = ParseOr(tokens, ref position);
            if (position < tokens.Count)
            {
                throw QueryError(queryText);
            }
            return condition;
        }

        /// <summary>The condition of a refinement filter in FQL: and(...), or(...), not(...) around property:"value" restrictions.</summary>
        public static Func<IDictionary<string, object>, bool> ParseFql(string filter)
        {
            filter = (filter ?? "").Trim();
            var call = Regex.Match(filter, @"^(and|or|not|any|all)\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!call.Success)
            {
                // Only and, or, not, any and all are read as FQL functions here; other FQL that
                // SharePoint accepts in refinement filters, such as range(), string() or phrase(),
                // falls through to the KQL parser and is not evaluated as FQL.
                return Parse(Regex.Replace(filter, "\"ǂǂ([0-9a-fA-F]*)\"", m => "\"" + FromHex(m.Groups[1].Value) + "\""));
            }
            var operands = SplitTopLevel(call.Groups[2].Value).Select(ParseFql).ToList();
            switch (call.Groups[1].Value.ToLowerInvariant())
            {
                case "not":
                    return document => !operands.Any(o => o(document));
                case "or":
                case "any":
                    return document => operands.Any(o => o(document));
                default:
                    return document => operands.All(o => o(document));
            }
        }

        /// <summary>The FQL refinement token of a value, as RefinementResults give it.</summary>
        public static string RefinementToken(string value)
        {
            return "\"ǂǂ" + string.Concat(Encoding.UTF8.GetBytes(value).Select(b => b.ToString("x2"))) + "\"";
        }

        /// <summary>Splits "a,b(c,d),e" at the commas outside parentheses and quotes.</summary>
        public static List<string> SplitTopLevel(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start).Trim());
            return parts.Where(p => p.Length > 0).ToList();
        }

        /// <summary>The values of a managed property (a multi-valued one gives each); "NameOWSTEXT" and the like fall back to "Name".</summary>
        public static IEnumerable<object> Values(IDictionary<string, object> document, string name)
        {
            object value;
            if (!document.TryGetValue(name, out value))
            {
                var ows = OwsSuffix.Match(name);
                if (!ows.Success || !document.TryGetValue(ows.Groups[1].Value, out value))
                {
                    return Enumerable.Empty<object>();
                }
            }
            if (value == null)
            {
                return Enumerable.Empty<object>();
            }
            if (value is IEnumerable && !(value is string))
            {
                return ((IEnumerable)value).Cast<object>().Where(v => v != null);
            }
            return new[] { value };
        }

        /// <summary>The value of a managed property as a result row gives it (null when the document has none).</summary>
        public static object Value(IDictionary<string, object> document, string name)
        {
            var values = Values(document, name).ToList();
            return values.Count == 0 ? null : values.Count == 1 ? values[0] : string.Join(";", values.Select(Text));
        }

        /// <summary>Compares a property value with a query value: numbers, then dates (a date alone spans its day), else text.</summary>
        public static int Compare(object value, string text)
        {
            double number, queryNumber;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out queryNumber) && TryNumber(value, out number))
            {
                return number.CompareTo(queryNumber);
            }
            DateTime date, queryDate;
            if (TryDate(text, out queryDate) && TryDate(value, out date))
            {
                bool wholeDay = queryDate.TimeOfDay == TimeSpan.Zero && !text.Contains(":");
                return date < queryDate ? -1 : date >= (wholeDay ? queryDate.AddDays(1) : queryDate.AddTicks(1)) ? 1 : 0;
            }
            return string.Compare(Text(value), text, StringComparison.OrdinalIgnoreCase);
        }

        public static int CompareValues(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            double x, y;
            if (TryNumber(a, out x) && TryNumber(b, out y))
            {
                return x.CompareTo(y);
            }
            DateTime d, e;
            if (TryDate(a, out d) && TryDate(b, out e))
            {
                return d.CompareTo(e);
            }
            return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryNumber(object value, out double number)
        {
            if (value is string || value is DateTime || value is bool)
            {
                return double.TryParse(value as string, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
            try
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                number = 0;
                return false;
            }
        }

        private static bool TryDate(object value, out DateTime date)
        {
            if (value is DateTime)
            {
                date = (DateTime)value;
                return true;
            }
            var text = value as string;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                && Regex.IsMatch(text, @"\d{1,4}[-/.]\d{1,2}");
        }

        private static string Text(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #region Parsing

        private sealed class Token
        {
            public string Kind;       // "(", ")", "-", "+", "AND", "OR", "NOT", "term", "restriction"
            public string Text;
            public string Name;
            public string Operator;
        }

        private static List<Token> Lex(string query)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < query.Length)
            {
                char c = query[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')')
                {
                    tokens.Add(new Token { Kind = c.ToString() });
                    i++;
                }
                else if ((c == '-' || c == '+') && i + 1 < query.Length && !char.IsWhiteSpace(query[i + 1]))
                {
                    tokens.Add(new Token { Kind = c.ToString() });
                    i++;
                }
                else
                {
                    var restriction = Restriction.Match(query, i);
                    if (restriction.Success && restriction.Index == i)
                    {
                        i += restriction.Length;
                        tokens.Add(new Token { Kind = "restriction", Name = restriction.Groups["name"].Value, Operator = restriction.Groups["op"].Value, Text = ReadValue(query, ref i) });
                        continue;
                    }
                    bool quoted = c == '"';
                    string text = ReadValue(query, ref i);
                    // Only AND, OR and NOT become operators in this stub; SharePoint's KQL also
                    // has NEAR, ONEAR, XRANK and WORDS, which this stub reads as plain terms to
                    // match.
                    tokens.Add(!quoted && (text == "AND" || text == "OR" || text == "NOT") ? new Token { Kind = text } : new Token { Kind = "term", Text = text });
                }
            }
            return tokens;
        }

        private static string ReadValue(string query, ref int i)
        {
            int start = i;
            if (i < query.Length && query[i] == '"')
            {
                int end = query.IndexOf('"', i + 1);
                end = end < 0 ? query.Length : end;
                i = Math.Min(end + 1, query.Length);
                return query.Substring(start + 1, end - start - 1);
            }
            while (i < query.Length && !char.IsWhiteSpace(query[i]) && query[i] != '(' && query[i] != ')')
            {
                i++;
            }
            return query.Substring(start, i - start);
        }

        private static Func<IDictionary<string, object>, bool> ParseOr(List<Token> tokens, ref int position)
        {
            var left = ParseAnd(tokens, ref position);
            while (position < tokens.Count && tokens[position].Kind == "OR")
            {
                position++;
                var a = left;
                var b = ParseAnd(tokens, ref position);
                left = document => a(document) || b(document);
            }
            return left;
        }

        private static Func<IDictionary<string, object>, bool> ParseAnd(List<Token> tokens, ref int position)
        {
            var left = ParseUnary(tokens, ref position);
            // Adjacent clauses are always joined with AND here, even two restrictions on the same
            // property. SharePoint's KQL joins restrictions on one property that are separated
            // only by white space with OR, so "author:A author:B" matches fewer documents here.
            while (position < tokens.Count && tokens[position].Kind != "OR" && tokens[position].Kind != ")")
            {
                if (tokens[position].Kind == "AND")
                {
                    position++;
                }
                var a = left;
                var b = ParseUnary(tokens, ref position);
                left = document => a(document) && b(document);
            }
            return left;
        }

        private static Func<IDictionary<string, object>, bool> ParseUnary(List<Token> tokens, ref int position)
        {
            if (position >= tokens.Count)
            {
                throw QueryError("the query ends after an operator");
            }
            var token = tokens[position++];
            switch (token.Kind)
            {
                case "-":
                case "NOT":
                    var operand = ParseUnary(tokens, ref position);
                    return document => !operand(document);
                case "+":
                    return ParseUnary(tokens, ref position);
                case "(":
                    var inner = ParseOr(tokens, ref position);
                    if (position >= tokens.Count || tokens[position++].Kind != ")")
                    {
                        throw QueryError("a parenthesis is not closed");
                    }
                    return inner;
                case "term":
                    // A free term is matched against the words of every value the document holds,
                    // numbers and dates included. SharePoint matches free text against its
                    // full-text index instead, so here a term can hit a property value that real
                    // search would not.
                    return document => document.Values.Any(v => v != null && (v is IEnumerable && !(v is string) ? ((IEnumerable)v).Cast<object>() : new[] { v }).Any(x => Contains(x, token.Text)));
                case "restriction":
                    return Property(token.Name, token.Operator, token.Text);
                default:
                    throw QueryError("unexpected " + token.Kind);
            }
        }

        private static Func<IDictionary<string, object>, bool> Property(string name, string op, string text)
        {
            int range = text.IndexOf("..", StringComparison.Ordinal);
            if (range > 0 && (op == ":" || op == "="))
            {
                string low = text.Substring(0, range), high = text.Substring(range + 2);
                return document => Values(document, name).Any(v => Compare(v, low) >= 0 && Compare(v, high) <= 0);
            }
            switch (op)
            {
                case ":":
                    return document => Values(document, name).Any(v => IsTyped(v, text) ? Compare(v, text) == 0 : Contains(v, text));
                case "=":
                    return document => Values(document, name).Any(v => text.EndsWith("*")
                        ? Text(v).StartsWith(text.TrimEnd('*'), StringComparison.OrdinalIgnoreCase) : Compare(v, text) == 0);
                case "<>":
                    return document => Values(document, name).Any(v => Compare(v, text) != 0);
                case "<":
                    return document => Values(document, name).Any(v => Compare(v, text) < 0);
                case ">":
                    return document => Values(document, name).Any(v => Compare(v, text) > 0);
                case "<=":
                    return document => Values(document, name).Any(v => Compare(v, text) <= 0);
                default:
                    return document => Values(document, name).Any(v => Compare(v, text) >= 0);
            }
        }

        /// <summary>Whether a value and a query value compare as numbers or dates rather than as words.</summary>
        private static bool IsTyped(object value, string text)
        {
            double number;
            DateTime date;
            return (TryNumber(value, out number) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                || (TryDate(value, out date) && TryDate(text, out date));
        }

        /// <summary>Whether the words of the text follow one another in the value; a trailing * makes the last a prefix.</summary>
        private static bool Contains(object value, string text)
        {
            var words = Words(text);
            if (words.Count == 0)
            {
                return true;
            }
            bool prefix = text.TrimEnd().EndsWith("*");
            var valueWords = Words(Text(value));
            for (int i = 0; i + words.Count <= valueWords.Count; i++)
            {
                int j = 0;
                while (j < words.Count && (valueWords[i + j] == words[j] || (prefix && j == words.Count - 1 && valueWords[i + j].StartsWith(words[j], StringComparison.Ordinal))))
                {
                    j++;
                }
                if (j == words.Count)
                {
                    return true;
                }
            }
            return false;
        }

        private static List<string> Words(string text)
        {
            return Word.Matches((text ?? "").ToLowerInvariant()).Cast<Match>().Select(m => m.Value).ToList();
        }

        private static string FromHex(string hex)
        {
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            return Encoding.UTF8.GetString(bytes);
        }

        private static Exception QueryError(string detail)
        {
            return new Microsoft.SharePoint.Client.ServerException("Your query is malformed. Please rephrase your query. (" + detail + ")",
                "Microsoft.Office.Server.Search.Query.InvalidQueryException");
        }

        #endregion
    }
}
