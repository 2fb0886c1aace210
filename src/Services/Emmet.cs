/*
 * Expands a short abbreviation into indented HTML text in two stages: Parse builds a tree of Node
 * objects under a synthetic root, and Render writes each node with four spaces per level. Parse
 * keeps a list of current parents; each element is cloned once per parent and per multiplier, and
 * the operators '>', '+' and '^' pick the next parent list. Every empty value or body is written
 * as a placeholder character, and Expand turns the first one into CaretMarker and deletes the
 * rest. Malformed input makes parsing throw, which Expand reports as null.
 */
namespace WebForge.Services;

using System.Text;
using System.Text.RegularExpressions;
using WebForge.Models;

/// <summary>Emmet-subset: taggar, klasser, id, attribut, text, multiplikation (*n),
/// barn (>), syskon (+), uppåt (^), gruppering ej. Markören markeras med «§».</summary>
public static class Emmet
{
    private sealed class Node
    {
        public string Tag = "div";
        public readonly List<string> Classes = [];
        public string? Id;
        public readonly List<(string Name, string Value)> Attributes = [];
        public string? Text;
        public readonly List<Node> Children = [];
        /// <summary>
        /// Used by '^' to climb; the root's is null.
        /// </summary>
        public Node? Parent;

        /// <summary>
        /// Copies the element's own fields with each "$" replaced by the 1-based index, e.g. class
        /// "item$" with index 2 becomes "item2"; children and parent are not copied.
        /// </summary>
        public Node Clone(int index)
        {
            string Sub(string s) => s.Replace("$", index.ToString());
            var node = new Node { Tag = Tag, Id = Id is null ? null : Sub(Id), Text = Text is null ? null : Sub(Text) };
            node.Classes.AddRange(Classes.Select(Sub));
            node.Attributes.AddRange(Attributes.Select(a => (a.Name, Sub(a.Value))));
            return node;
        }
    }

    /// <summary>
    /// Attributes added when the abbreviation does not name them; an empty default becomes a caret
    /// placeholder, or a bare attribute for names such as controls.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Default)[]> DefaultAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a"] = new[] { ("href", "") },
        ["img"] = new[] { ("src", ""), ("alt", "") },
        ["link"] = new[] { ("rel", "stylesheet"), ("href", "") },
        ["script"] = new[] { ("src", "") },
        ["input"] = new[] { ("type", "text"), ("name", "") },
        ["form"] = new[] { ("action", ""), ("method", "post") },
        ["label"] = new[] { ("for", "") },
        ["iframe"] = new[] { ("src", "") },
        ["video"] = new[] { ("src", ""), ("controls", "") },
        ["audio"] = new[] { ("src", ""), ("controls", "") },
        ["source"] = new[] { ("src", ""), ("type", "") },
        ["meta"] = new[] { ("name", ""), ("content", "") },
    };

    /// <summary>
    /// A tag name missing from this set, compared without case, makes parsing fail.
    /// </summary>
    private static readonly HashSet<string> KnownTags = new(WebData.HtmlTags, StringComparer.OrdinalIgnoreCase);

    public const string CaretMarker = "§";
    /// <summary>
    /// Marks each empty spot while rendering.
    /// </summary>
    private const char Slot = '\u0001';

    /// <summary>Expanderar en Emmet-snutt till formaterad text med «§» som markörposition.</summary>
    public static string? Expand(string abbreviation)
    {
        // Blank input and input over 300 characters give null without parsing.
        if (string.IsNullOrWhiteSpace(abbreviation) || abbreviation.Length > 300) return null;
        Node root;
        try { root = Parse(abbreviation); }
        catch { return null; }
        if (root.Children.Count == 0) return null;
        var sb = new StringBuilder();
        foreach (var top in root.Children) Render(top, 0, sb);
        var result = sb.ToString().TrimEnd('\n');
        // Only the first placeholder becomes the caret: "ul>li*2" gives <ul>, then <li>§</li> and
        // <li></li> on indented lines, then </ul>.
        var slot = result.IndexOf(Slot);
        if (slot >= 0) result = result[..slot] + CaretMarker + result[(slot + 1)..];
        return result.Replace(Slot.ToString(), "");
    }

    private static Node Parse(string s)
    {
        var root = new Node { Tag = "#root" };
        // Parents for the next element; starts as the root and can hold many nodes after a
        // multiplied element.
        var current = new List<Node> { root };
        var i = 0;
        var any = false;
        while (i < s.Length)
        {
            // The first parent's tag decides an implied tag, e.g. "ul>.x" makes an li.
            var node = ParseElement(s, ref i, current[0].Tag);
            var multiply = 1;
            if (i < s.Length && s[i] == '*')
            {
                i++;
                var start = i;
                while (i < s.Length && char.IsDigit(s[i])) i++;
                if (i == start) throw new FormatException();
                // Counts are clamped to 1–100; a missing number, or one too large for int, throws,
                // and Expand then returns null.
                multiply = Math.Clamp(int.Parse(s[start..i]), 1, 100);
            }
            if (i < s.Length && s[i] == '{') node.Text = ReadUntil(s, ref i, '{', '}');

            var made = new List<Node>();
            // Each parent gets its own copies numbered from 1, so "ul*2>li*3" yields six li, three
            // under each ul.
            foreach (var parent in current)
                for (var n = 1; n <= multiply; n++)
                {
                    var clone = node.Clone(n);
                    clone.Parent = parent;
                    parent.Children.Add(clone);
                    made.Add(clone);
                }
            any = true;

            if (i >= s.Length) break;
            var op = s[i++];
            switch (op)
            {
                // '>' nests the next element under the nodes just made; '+' keeps the same
                // parents.
                case '>': current = made; break;
                case '+': break;
                case '^':
                    // '^' moves each parent up one level, falling back to the root, and Distinct
                    // merges parents that meet; "div>p^span" puts span beside div.
                    current = current.Select(p => p.Parent ?? root).Distinct().ToList();
                    while (i < s.Length && s[i] == '^') { i++; current = current.Select(p => p.Parent ?? root).Distinct().ToList(); }
                    break;
                // Anything else, including spaces and '(', is a format error.
                default: throw new FormatException();
            }
        }
        if (!any) throw new FormatException();
        return root;
    }

    private static Node ParseElement(string s, ref int i, string parentTag)
    {
        var node = new Node();
        var start = i;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-')) i++;
        var tag = s[start..i];
        var hadSuffix = false;

        if (tag.Length == 0)
        {
            // With no tag name the parent's tag picks a default, e.g. "tr>.c" gives td.
            node.Tag = parentTag.ToLowerInvariant() switch
            {
                "ul" or "ol" => "li",
                "table" or "tbody" or "thead" => "tr",
                "tr" => "td",
                "select" => "option",
                _ => "div",
            };
        }
        else
        {
            if (!KnownTags.Contains(tag)) throw new FormatException();
            node.Tag = tag.ToLowerInvariant();
        }

        while (i < s.Length)
        {
            var c = s[i];
            // Classes accumulate, while a later '#' replaces an earlier id.
            if (c == '.') { i++; node.Classes.Add(ReadName(s, ref i)); hadSuffix = true; continue; }
            if (c == '#') { i++; node.Id = ReadName(s, ref i); hadSuffix = true; continue; }
            if (c == '[')
            {
                var inner = ReadUntil(s, ref i, '[', ']');
                // Each attribute takes a double-quoted, single-quoted or bare value; without '='
                // the value is empty, so "[type=email required]" gives type "email" and required
                // "".
                foreach (Match m in Regex.Matches(inner, "([\\w:-]+)(?:\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s\\]]*)))?"))
                    node.Attributes.Add((m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value));
                hadSuffix = true;
                continue;
            }
            if (c == '{') { node.Text = ReadUntil(s, ref i, '{', '}'); hadSuffix = true; continue; }
            break;
        }
        // An element with neither tag nor suffix, as in "div>+p", is rejected.
        if (tag.Length == 0 && !hadSuffix) throw new FormatException();
        return node;
    }

    private static string ReadName(string s, ref int i)
    {
        var start = i;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '-' or '_' or '$')) i++;
        // Empty names, as in "div." or "p#", are rejected.
        if (i == start) throw new FormatException();
        return s[start..i];
    }

    private static string ReadUntil(string s, ref int i, char open, char close)
    {
        if (s[i] != open) throw new FormatException();
        // Takes the first closing character with no nesting, so text in "{a{b}c}" ends at the
        // first '}'.
        var end = s.IndexOf(close, i + 1);
        if (end < 0) throw new FormatException();
        var content = s[(i + 1)..end];
        i = end + 1;
        return content;
    }

    private static void Render(Node node, int depth, StringBuilder sb)
    {
        var indent = new string(' ', depth * 4);
        var open = new StringBuilder("<").Append(node.Tag);
        if (node.Id is not null) open.Append(" id=\"").Append(node.Id).Append('"');
        if (node.Classes.Count > 0) open.Append(" class=\"").Append(string.Join(" ", node.Classes)).Append('"');
        var attributes = new List<(string Name, string Value)>(node.Attributes);
        // Defaults go after the given attributes, skipping any name already given in any case.
        if (DefaultAttributes.TryGetValue(node.Tag, out var defaults))
            foreach (var d in defaults) if (!attributes.Any(a => a.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))) attributes.Add(d);
        foreach (var (name, value) in attributes)
        {
            // Listed boolean names with an empty value are written bare; other empty values get a
            // placeholder so the caret lands inside the quotes.
            if (value.Length == 0 && name is "checked" or "autoplay" or "loop" or "muted" or "controls" or "defer" or "async" or "hidden" or "required" or "disabled")
                open.Append(' ').Append(name);
            else
                open.Append(' ').Append(name).Append("=\"").Append(value.Length == 0 ? Slot.ToString() : value).Append('"');
        }
        open.Append('>');

        // Void tags get only the opening tag; their children and text are not written.
        if (WebData.VoidTags.Contains(node.Tag))
        {
            sb.Append(indent).Append(open).Append('\n');
            return;
        }
        if (node.Children.Count == 0)
        {
            // A leaf goes on one line with its text, or with a placeholder when it has none.
            sb.Append(indent).Append(open).Append(node.Text ?? Slot.ToString()).Append("</").Append(node.Tag).Append(">\n");
            return;
        }
        sb.Append(indent).Append(open);
        if (node.Text is not null) sb.Append(node.Text);
        sb.Append('\n');
        foreach (var child in node.Children) Render(child, depth + 1, sb);
        sb.Append(indent).Append("</").Append(node.Tag).Append(">\n");
    }
}
