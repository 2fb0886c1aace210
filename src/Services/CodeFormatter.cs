/*
 * Re-indents HTML, PHP or plain code text line by line, trimming each line and rebuilding its
 * indentation from repeated copies of the unit string. For HTML and PHP the text starts in markup
 * mode, where depth follows opening and closing tags. Script and style bodies, and sections opened
 * by "<?php", switch to a block mode that adds the bracket balance from Braces on top of the tag
 * depth. Other languages are in block mode from the start. Pre and textarea contents are copied
 * unchanged except for trailing whitespace, and all mode flags carry over from one line to the
 * next.
 */
namespace WebForge.Services;

using System.Text;
using System.Text.RegularExpressions;
using WebForge.Models;

/// <summary>Enkel omindentering av HTML med inbäddade skript- och stilblock.</summary>
public static class CodeFormatter
{
    /// <summary>
    /// Group 1 holds the slash of a closing tag, group 2 the tag name, and group 3 the slash of a
    /// self-closing tag such as "&lt;br/&gt;"; the lazy attribute part lets group 3 take a slash
    /// that sits right before '&gt;'.
    /// </summary>
    private static readonly Regex TagRegex = new("<(/?)([a-zA-Z][\\w-]*)\\b[^>]*?(/?)>", RegexOptions.Compiled);
    /// <summary>
    /// Matches a run of closing tags at the very start of a line, e.g. "&lt;/li&gt;&lt;/ul&gt;", so
    /// the line can be outdented before its tags change depth.
    /// </summary>
    private static readonly Regex LeadingCloseTags = new(@"^(\s*</[a-zA-Z][\w-]*\s*>)+", RegexOptions.Compiled);

    public static string Reindent(string text, LanguageKind language, string unit, string newline)
    {
        // CRLF is folded before splitting, so the output uses only the caller's newline.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var result = new List<string>(lines.Length);
        var embedded = language is LanguageKind.Html or LanguageKind.Php;
        var depth = 0;
        // Bracket nesting inside the current block, added to tag depth and reset to zero whenever
        // a block starts or ends.
        var blockDepth = 0;
        // For non-markup languages blockEnd stays null, so block mode never ends.
        var inBlock = !embedded;
        string? blockEnd = null;
        var inPreformatted = false;
        var inBlockComment = false;
        foreach (var raw in lines)
        {
            var trimmed = raw.TrimEnd();
            var line = trimmed.TrimStart();
            if (inPreformatted)
            {
                // Preformatted text must never be reflowed.
                result.Add(trimmed);
                if (Regex.IsMatch(line, "</(pre|textarea)\\s*>", RegexOptions.IgnoreCase))
                {
                    inPreformatted = false;
                    // The opening pre or textarea tag raised depth, so leaving it takes that level
                    // back.
                    depth = Math.Max(0, depth - 1);
                }
                continue;
            }
            if (line.Length == 0) { result.Add(""); continue; }
            // A line that starts with the end marker leaves block mode first, so "</script>" is
            // outdented as markup rather than as code.
            if (inBlock && blockEnd is not null && line.StartsWith(blockEnd, StringComparison.OrdinalIgnoreCase))
            {
                inBlock = false;
                blockEnd = null;
                blockDepth = 0;
            }
            if (inBlock)
            {
                var css = language == LanguageKind.Css || blockEnd == "</style";
                // continuation lines of block comments line up under the opening "/*"
                var prefix = line.StartsWith('*') && inBlockComment ? " " : "";
                var (closing, net) = Braces(line, css, ref inBlockComment);
                // Leading closers are taken off first: with blockDepth 2, the line "})" gives
                // closing 2 and sits at tag depth only, and blockDepth then becomes 0.
                var indent = depth + Math.Max(0, blockDepth - closing);
                result.Add(Repeat(unit, indent) + prefix + line);
                blockDepth = Math.Max(0, blockDepth + net);
                // An end marker later on the line, e.g. "};</script>", ends the block after the
                // line is written; a closing tag also drops the level its opening tag added, while
                // "?>" added none.
                if (blockEnd is not null && line.Contains(blockEnd, StringComparison.OrdinalIgnoreCase))
                {
                    if (blockEnd.StartsWith("</", StringComparison.Ordinal)) depth = Math.Max(0, depth - 1);
                    inBlock = false;
                    blockEnd = null;
                    blockDepth = 0;
                }
                continue;
            }
            // closing tags at line start outdent first
            var closeMatch = LeadingCloseTags.Match(line);
            // Each leading closer lowers only this line's indent; depth itself drops in the tag
            // loop below, so those tags are not counted twice.
            var closingExtra = closeMatch.Success ? Regex.Matches(closeMatch.Value, "</").Count : 0;
            result.Add(Repeat(unit, Math.Max(0, depth - closingExtra)) + line);
            // tag balance on the rest of the line (comments removed)
            foreach (Match tag in TagRegex.Matches(StripComments(line)))
            {
                var name = tag.Groups[2].Value.ToLowerInvariant();
                var closing = tag.Groups[1].Value == "/";
                var selfClosing = tag.Groups[3].Value == "/";
                // Self-closing tags and names in WebData.VoidTags add no level.
                if (closing) depth = Math.Max(0, depth - 1);
                else if (!selfClosing && !WebData.VoidTags.Contains(name)) depth++;

                if (closing || selfClosing) continue;
                // Only text after the opening tag is searched for its closer, so "<pre>x</pre>" on
                // one line changes no mode.
                var rest = line[(tag.Index + tag.Length)..];
                if ((name is "pre" or "textarea") && !Regex.IsMatch(rest, "</" + name, RegexOptions.IgnoreCase)) inPreformatted = true;
                if ((name is "style" or "script") && !Regex.IsMatch(rest, "</" + name, RegexOptions.IgnoreCase))
                {
                    inBlock = true;
                    blockEnd = "</" + name;
                    blockDepth = 0;
                }
            }
            // Looks at the last "<?php" on the line; a block opens only when no "?>" follows it
            // there.
            if (language == LanguageKind.Php && line.Contains("<?php") && !line[line.LastIndexOf("<?php", StringComparison.Ordinal)..].Contains("?>"))
            {
                inBlock = true;
                blockEnd = "?>";
                blockDepth = 0;
            }
        }
        return string.Join(newline, result);
    }

    // Leading closers and net bracket balance of a line; strings and comments are skipped.
    private static (int Closing, int Net) Braces(string line, bool css, ref bool inBlockComment)
    {
        var closing = 0;
        var net = 0;
        // Set by the first non-whitespace character that is not a closer; closers before it count
        // as leading, so "} else {" gives closing 1 and net 0.
        var opens = false;
        var quote = '\0';
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            var next = i + 1 < line.Length ? line[i + 1] : '\0';
            var inString = quote != '\0';
            if (inBlockComment)
            {
                if (c == '*' && next == '/') { inBlockComment = false; i++; }
                continue;
            }
            if (inString)
            {
                // A backslash skips the escaped character; quote state is not carried over, so an
                // open string ends with the line.
                if (c == '\\') { i++; continue; }
                if (c == quote) quote = '\0';
                continue;
            }
            if (c == '/' && next == '*') { inBlockComment = true; i++; continue; }
            // A line comment ends the scan, so brackets after it are ignored; CSS has none, so
            // "//" in url(http://…) is plain text there.
            if (c == '/' && next == '/' && !css) break;
            if (c is '"' or '\'' or '`') { quote = c; opens = true; continue; }
            if (c is '(' or '[' or '{') { net++; opens = true; continue; }
            if (c is ')' or ']' or '}')
            {
                net--;
                if (!opens) closing++;
                continue;
            }
            if (!char.IsWhiteSpace(c)) opens = true;
        }
        return (closing, net);
    }

    /// <summary>
    /// Only comments that open and close on the same line are removed, so tags inside them change
    /// no depth.
    /// </summary>
    private static string StripComments(string line) => Regex.Replace(line, "<!--.*?-->", "");
    private static string Repeat(string unit, int count)
    {
        if (count <= 0) return "";
        // Insert with a count writes the unit that many times, e.g. unit "  " and count 3 give six
        // spaces.
        return new StringBuilder(unit.Length * count).Insert(0, unit, count).ToString();
    }
}
