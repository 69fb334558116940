// Stand-in for Spring.NET's expression evaluator, for the forms the server's [Audit] expressions
// use: quoted literals, '+', an indexer on the root ([0]), property paths (a.b), and the empty
// expression, which yields the root.
using System;
using System.Collections;
using System.Text;

namespace Spring.Expressions
{
    public static class ExpressionEvaluator
    {
        public static object GetValue(object root, string expression)
        {
            if (string.IsNullOrEmpty(expression) || expression.Trim().Length == 0)
                return root;
            int pos = 0;
            object result = Term(root, expression, ref pos);
            while (Skip(expression, ref pos) && expression[pos] == '+')
            {
                pos++;
                object right = Term(root, expression, ref pos);
                // Numbers are summed as decimal here, so 1 + 2 gives 3m; Spring.NET keeps integer
                // operands integral and gives 3 as an int.
                result = result is string || right is string
                             ? (object)(Convert.ToString(result) + Convert.ToString(right))
                             : Convert.ToDecimal(result) + Convert.ToDecimal(right);
            }
            if (Skip(expression, ref pos))
                throw new FormatException("Unexpected '" + expression.Substring(pos) + "' in " + expression);
            return result;
        }

        private static bool Skip(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
            return pos < s.Length;
        }

        private static object Term(object root, string s, ref int pos)
        {
            if (!Skip(s, ref pos))
                throw new FormatException("Missing operand in " + s);
            if (s[pos] == '\'')
            {
                var literal = new StringBuilder();
                for (pos++; pos < s.Length; pos++)
                {
                    if (s[pos] == '\'')
                    {
                        if (pos + 1 < s.Length && s[pos + 1] == '\'')
                        {
                            literal.Append('\'');
                            pos++;
                            continue;
                        }
                        pos++;
                        return literal.ToString();
                    }
                    literal.Append(s[pos]);
                }
                throw new FormatException("Unterminated literal in " + s);
            }
            object value = root;
            bool first = true;
            while (pos < s.Length)
            {
                if (s[pos] == '[')
                {
                    int end = s.IndexOf(']', pos);
                    int index = int.Parse(s.Substring(pos + 1, end - pos - 1).Trim());
                    value = ((IList)value)[index];
                    pos = end + 1;
                }
                else if (s[pos] == '.' || first && (char.IsLetter(s[pos]) || s[pos] == '_'))
                {
                    if (s[pos] == '.')
                        pos++;
                    int start = pos;
                    while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '_'))
                        pos++;
                    string name = s.Substring(start, pos - start);
                    value = value == null ? null : value.GetType().GetProperty(name).GetValue(value, null);
                }
                else
                    break;
                first = false;
            }
            return value;
        }
    }
}
