using System.Net;
using System.Text.RegularExpressions;

namespace WebForge.Services;

/// <summary>Pages the preview shows for files that are not pages themselves: JavaScript and CSS.</summary>
public static class PreviewPages
{
    /// <summary>
    /// A page that runs the script and lists what it writes with console.log, info, warn and
    /// error, and its uncaught errors.
    /// </summary>
    public static string JsConsole(string code, string title)
    {
        var page = $$"""
        <!DOCTYPE html>
        <html lang="sv">
        <head>
        <meta charset="utf-8">
        <title>{{WebUtility.HtmlEncode(title)}}</title>
        <style>
            body { margin: 0; font: 13px/1.5 Consolas, monospace; background: #1e1e1e; color: #ddd; }
            h1 { margin: 0; padding: 8px 12px; font: 600 14px system-ui, sans-serif; background: #2d2d2d; }
            .rad { padding: 3px 12px; border-bottom: 1px solid #333; white-space: pre-wrap; }
            .info { color: #7cc4ff; } .warn { color: #ffd666; background: #3a3000; } .error { color: #ff8080; background: #3a1515; }
            .tom { padding: 12px; color: #888; }
        </style>
        </head>
        <body>
        <h1>Konsol – {{WebUtility.HtmlEncode(title)}}</h1>
        <div id="wf-konsol"><div class="tom">Skriptet har inte skrivit något med console.log ännu.</div></div>
        <script>
        (function () {
            // Error line numbers count from the top of this page; the user's code starts on line first.
            var box = document.getElementById('wf-konsol'), empty = true, first = {{FirstMark}};
            function show(v) {
                if (typeof v === 'string') return v;
                if (v instanceof Error) return v.stack || String(v);
                try { return JSON.stringify(v, null, 2); } catch (e) { return String(v); }
            }
            function write(level, args) {
                if (empty) { box.innerHTML = ''; empty = false; }
                var row = document.createElement('div');
                row.className = 'rad ' + level;
                row.textContent = Array.prototype.map.call(args, show).join(' ');
                box.appendChild(row);
            }
            ['log', 'info', 'warn', 'error'].forEach(function (level) {
                var original = console[level];
                console[level] = function () { write(level, arguments); original.apply(console, arguments); };
            });
            window.addEventListener('error', function (e) {
                write('error', ['Fel: ' + e.message + (e.lineno ? ' (rad ' + (e.lineno - first + 1) + ')' : '')]);
            });
            window.addEventListener('unhandledrejection', function (e) { write('error', ['Ohanterat fel: ', e.reason]); });
        })();
        </script>
        <script>
        {{CodeMark}}
        </script>
        </body>
        </html>
        """;
        int at = page.IndexOf(CodeMark, StringComparison.Ordinal);
        var first = page.AsSpan(0, at).Count('\n') + 1;
        return page[..at].Replace(FirstMark, first.ToString()) + EscapeEnd(code, "script") + page[(at + CodeMark.Length)..];
    }

    private const string FirstMark = "/*wf-rad*/";
    private const string CodeMark = "/*wf-kod*/";

    /// <summary>A sample page of common elements styled by the stylesheet.</summary>
    public static string CssDemo(string css) => $$"""
        <!DOCTYPE html>
        <html lang="sv">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <style>
        {{EscapeEnd(css, "style")}}
        </style>
        </head>
        <body>
        <header><nav><a href="#">Start</a> <a href="#">Om oss</a> <a href="#">Kontakt</a></nav></header>
        <main>
            <h1>Rubrik 1</h1>
            <h2>Rubrik 2</h2>
            <h3>Rubrik 3</h3>
            <p>Ett stycke text med en <a href="#">länk</a>, <strong>fet text</strong> och <em>kursiv text</em>.</p>
            <ul><li>Punkt ett</li><li>Punkt två</li></ul>
            <ol><li>Steg ett</li><li>Steg två</li></ol>
            <blockquote>Ett citat.</blockquote>
            <p><button>Knapp</button> <button class="primary">Primär knapp</button></p>
            <form>
                <p><label>Namn <input type="text" placeholder="Ditt namn"></label></p>
                <p><label>Välj <select><option>Ett</option><option>Två</option></select></label></p>
                <p><label><input type="checkbox"> Kryssruta</label></p>
                <p><label>Meddelande <textarea rows="3"></textarea></label></p>
            </form>
            <table>
                <thead><tr><th>Namn</th><th>Antal</th></tr></thead>
                <tbody><tr><td>Äpplen</td><td>3</td></tr><tr><td>Päron</td><td>5</td></tr></tbody>
            </table>
        </main>
        <footer><p>Sidfot</p></footer>
        </body>
        </html>
        """;

    // "</script" or "</style" inside the code would end the element early.
    static string EscapeEnd(string text, string tag) =>
        Regex.Replace(text, "</(" + tag + ")", @"<\/$1", RegexOptions.IgnoreCase);
}
