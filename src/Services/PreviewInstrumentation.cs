using System.Text;
using System.Text.RegularExpressions;

namespace WebForge.Services;

/// <summary>
/// Prepares HTML for the preview's select and edit modes: every element gets the source offset of
/// its "&lt;" in a data-wf attribute, and a script reports clicks and text edits to the host.
/// </summary>
public static class PreviewInstrumentation
{
    // Elements whose content is raw text, not tags.
    static readonly string[] RawText = { "script", "style", "textarea", "title" };

    public static string Instrument(string html)
    {
        var sb = new StringBuilder(html.Length + Script.Length + html.Length / 8);
        int copied = 0, i = 0;
        while ((i = html.IndexOf('<', i)) >= 0 && i + 1 < html.Length)
        {
            if (html.AsSpan(i).StartsWith("<!--"))
            {
                int close = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                i = close < 0 ? html.Length : close + 3;
                continue;
            }
            if (!char.IsAsciiLetter(html[i + 1])) { i++; continue; }

            int nameEnd = i + 1;
            while (nameEnd < html.Length && (char.IsAsciiLetterOrDigit(html[nameEnd]) || html[nameEnd] == '-')) nameEnd++;
            var name = html[(i + 1)..nameEnd].ToLowerInvariant();
            sb.Append(html, copied, nameEnd - copied).Append(" data-wf=\"").Append(i).Append('"');
            copied = nameEnd;

            // The rest of the start tag, skipping quoted attribute values that may hold "<" or ">".
            i = nameEnd;
            char quote = '\0';
            for (; i < html.Length; i++)
            {
                char c = html[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
                else if (c == '>') break;
            }
            if (RawText.Contains(name))
            {
                int close = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                i = close < 0 ? html.Length : close;
            }
        }
        sb.Append(html, copied, html.Length - copied);

        // The script goes before the last </body>, or at the end of a page without one.
        int body = sb.ToString().LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
        return body < 0 ? sb.Append(Script).ToString() : sb.Insert(body, Script).ToString();
    }

    /// <summary>
    /// The index of the "&lt;/tag" that closes the element whose content starts at from, counting
    /// nested elements of the same name; -1 if there is none.
    /// </summary>
    public static int FindClosingTag(string text, string tag, int from)
    {
        var regex = new Regex(@"<!--.*?-->|<(?<close>/?)" + Regex.Escape(tag) + @"(?=[\s/>])",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        int depth = 1;
        for (var m = regex.Match(text, from); m.Success; m = m.NextMatch())
        {
            if (!m.Groups["close"].Success) continue;
            if (m.Groups["close"].Length == 0) depth++;
            else if (--depth == 0) return m.Index;
        }
        return -1;
    }

    // Posts JSON strings with chrome.webview.postMessage: "inspect" (offset, tag, id, cls, styles),
    // "text" (offset, text) and "notext" (offset).
    const string Script = """
        <script>
        (function () {
            var mode = 'off', editing = null, original = '', hover = null;
            var styleNames = ['display', 'position', 'width', 'height', 'margin', 'padding', 'color',
                'background-color', 'font-family', 'font-size', 'font-weight', 'line-height', 'text-align', 'border'];
            var voidTags = /^(IMG|INPUT|BR|HR|VIDEO|AUDIO|IFRAME|CANVAS|SVG|SELECT|TEXTAREA|META|LINK)$/;
            function post(o) { if (window.chrome && chrome.webview) chrome.webview.postMessage(JSON.stringify(o)); }
            function marked(el) {
                while (el && !(el.nodeType === 1 && el.hasAttribute('data-wf'))) el = el.parentNode;
                return el;
            }
            function offsetOf(el) { return parseInt(el.getAttribute('data-wf'), 10); }
            function setHover(el) {
                if (hover) hover.style.outline = hover.__wfOutline;
                hover = el;
                if (el) { el.__wfOutline = el.style.outline; el.style.outline = '2px dashed #1f6feb'; }
            }
            function finish(keep) {
                var el = editing;
                if (!el) return;
                editing = null;
                el.removeAttribute('contenteditable');
                if (!keep) el.textContent = original;
                else if (el.textContent !== original) post({ type: 'text', offset: offsetOf(el), text: el.textContent });
            }
            document.addEventListener('mouseover', function (e) {
                if (mode !== 'off' && !editing) setHover(marked(e.target));
            }, true);
            document.addEventListener('click', function (e) {
                if (mode === 'off') return;
                var el = marked(e.target);
                if (!el || el === editing) return;
                e.preventDefault();
                e.stopPropagation();
                if (mode === 'select') {
                    var cs = getComputedStyle(el), styles = {};
                    styleNames.forEach(function (n) { styles[n] = cs.getPropertyValue(n); });
                    post({ type: 'inspect', offset: offsetOf(el), tag: el.tagName.toLowerCase(), id: el.id || '',
                        cls: el.getAttribute('class') || '', styles: styles });
                } else if (el.children.length > 0) {
                    post({ type: 'notext', offset: offsetOf(el) });
                } else if (!voidTags.test(el.tagName.toUpperCase())) {
                    finish(true);
                    setHover(null);
                    editing = el;
                    original = el.textContent;
                    el.setAttribute('contenteditable', 'true');
                    el.focus();
                }
            }, true);
            document.addEventListener('keydown', function (e) {
                if (!editing) return;
                if (e.key === 'Enter' && !e.shiftKey) { e.preventDefault(); finish(true); }
                else if (e.key === 'Escape') { e.preventDefault(); finish(false); }
            }, true);
            document.addEventListener('focusout', function (e) { if (e.target === editing) finish(true); }, true);
            window.__wf = {
                setMode: function (m) {
                    finish(false);
                    setHover(null);
                    mode = m;
                }
            };
        })();
        </script>

        """;
}
