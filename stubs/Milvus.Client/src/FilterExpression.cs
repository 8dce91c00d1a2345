// Stand-in for the Milvus server's boolean expression filter: parses just the forms
// WslContainerd.Milvus (011) builds: field == "x", field != '', field in [1, 2] / ["a", "b"].
// Strings may escape \" and \\.
using System.Globalization;
using System.Text;

namespace Milvus.Client;

internal static class FilterExpression
{
    /// <summary>
    /// Only one field compared with ==, != or in is parsed here. Milvus also accepts forms such as
    /// &lt;, &gt;, and, or and not, which this stub rejects with FormatException.
    /// </summary>
    public static Func<Dictionary<string, object>, bool> Parse(string? expression, StoredCollection collection)
    {
        if (string.IsNullOrWhiteSpace(expression)) return _ => true;
        var tokens = Tokenize(expression);
        var pos = 0;
        string Next() => pos < tokens.Count ? tokens[pos++] : throw new FormatException($"unexpected end of expression: {expression}");
        var field = Next();
        collection.Field(field);
        var op = Next();
        var values = new List<string>();
        if (op == "in")
        {
            if (Next() != "[") throw new FormatException($"expected [ in: {expression}");
            for (var t = Next(); t != "]"; t = Next())
            {
                if (t != ",") values.Add(Literal(t, expression));
            }
        }
        else if (op is "==" or "!=") values.Add(Literal(Next(), expression));
        else throw new FormatException($"unsupported operator {op} in: {expression}");
        if (pos != tokens.Count) throw new FormatException($"unsupported expression: {expression}");
        var negate = op == "!=";
        return row => values.Contains(Convert.ToString(row[field], CultureInfo.InvariantCulture) ?? string.Empty) != negate;
    }

    /// <summary>Quoted tokens keep a leading marker quote so they can be told from bare words.</summary>
    private static string Literal(string token, string expression)
        => token.StartsWith('"') ? token[1..]
            : double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? token
            : throw new FormatException($"expected a value, got {token} in: {expression}");

    private static List<string> Tokenize(string s)
    {
        var tokens = new List<string>();
        for (var i = 0; i < s.Length;)
        {
            var ch = s[i];
            if (char.IsWhiteSpace(ch)) { i++; continue; }
            if (ch is '"' or '\'')
            {
                var sb = new StringBuilder("\"");
                for (i++; i < s.Length && s[i] != ch; i++) sb.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
                if (i++ >= s.Length) throw new FormatException($"unterminated string in: {s}");
                tokens.Add(sb.ToString());
            }
            else if (ch is '[' or ']' or ',') { tokens.Add(ch.ToString()); i++; }
            else if (ch is '=' or '!')
            {
                tokens.Add(s.Substring(i, Math.Min(2, s.Length - i))); i += 2;
            }
            else
            {
                var start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '.' or '-')) i++;
                if (i == start) throw new FormatException($"unexpected '{ch}' in: {s}");
                tokens.Add(s[start..i]);
            }
        }
        return tokens;
    }
}
