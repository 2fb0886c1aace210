namespace WebForge.Services;

using System.Text;

/// <summary>Minifierar CSS genom att ta bort kommentarer och onödiga blanksteg.</summary>
public static class CssMinifier
{
    /// <summary>Legal comments start with <c>/*!</c> and are kept.</summary>
    public static string Minify(string css)
    {
        var sb = new StringBuilder(css.Length);
        var i = 0;
        var pendingSpace = false;
        while (i < css.Length)
        {
            var c = css[i];

            // comments
            if (c == '/' && i + 1 < css.Length && css[i + 1] == '*')
            {
                var end = css.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed comment runs to the end of the input and is dropped.
                end = end < 0 ? css.Length : end + 2;
                if (i + 2 < css.Length && css[i + 2] == '!') sb.Append(css, i, end - i);
                i = end;
                continue;
            }

            // strings (preserved verbatim)
            if (c is '"' or '\'')
            {
                FlushSpace(sb, ref pendingSpace, c);
                var start = i++;
                // A backslash skips the next character, so an escaped quote does not end the
                // string; an unclosed string is copied to the end.
                while (i < css.Length && css[i] != c) { if (css[i] == '\\') i++; i++; }
                i = Math.Min(i + 1, css.Length);
                sb.Append(css, start, i - start);
                continue;
            }

            // url(...) preserved verbatim
            if ((c == 'u' || c == 'U') && i + 4 <= css.Length && string.Compare(css, i, "url(", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            {
                FlushSpace(sb, ref pendingSpace, c);
                // The copy ends at the first ')', even one inside quotes.
                var end = css.IndexOf(')', i);
                end = end < 0 ? css.Length : end + 1;
                sb.Append(css, i, end - i);
                i = end;
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                // Leading whitespace never becomes pending because the builder is still empty.
                pendingSpace = sb.Length > 0;
                i++;
                continue;
            }

            // Example: "a { color: red; }" ends as "a{color:red}", the last ';' being removed when
            // '}' arrives.
            if (c is ',' or ';' or '>' or '{' or '}')
            {
                pendingSpace = false;
                if (c == '}' && sb.Length > 0 && sb[^1] == ';') sb.Length--; // drop trailing semicolon
                sb.Append(c);
                i++;
                SkipSpace(css, ref i);
                continue;
            }

            // colon: keep a pending space before it (descendant pseudo-classes), drop space after
            if (c == ':')
            {
                FlushSpace(sb, ref pendingSpace, c);
                sb.Append(c);
                i++;
                SkipSpace(css, ref i);
                continue;
            }

            // Other characters, such as '+' or '(', keep one space on each side, so "calc(1px +
            // 2px)" keeps its spaces.
            FlushSpace(sb, ref pendingSpace, c);
            sb.Append(c);
            i++;
        }
        return sb.ToString().Trim();
    }

    private static void FlushSpace(StringBuilder sb, ref bool pending, char next)
    {
        if (pending && sb.Length > 0)
        {
            var last = sb[^1];
            if (last is not (',' or ':' or ';' or '>' or '{' or '}')) sb.Append(' ');
        }
        pending = false;
    }
    private static void SkipSpace(string css, ref int i) { while (i < css.Length && char.IsWhiteSpace(css[i])) i++; }
}
