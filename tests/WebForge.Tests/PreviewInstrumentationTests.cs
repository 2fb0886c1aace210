/*
 * Checks PreviewInstrumentation.Instrument, which adds data-wf="offset" to every real opening tag
 * and inserts before </body> a script that posts to chrome.webview. Also checks FindClosingTag and
 * the PreviewPages builders that embed user code.
 */
using System.Text.RegularExpressions;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class PreviewInstrumentationTests
{
    /// <summary>
    /// Page mixes in text that looks like tags but is not: "&lt;" in the title and in text,
    /// '&lt;div&gt;' in a script, a commented-out p, and &lt; and &gt; inside attribute values.
    /// </summary>
    const string Page = "<!DOCTYPE html>\n<html>\n<head><title>a<b</title>\n" +
                        "<script>if (a<b) x = '<div>';</script></head>\n" +
                        "<body>\n<!-- <p>bortkommenterad</p> -->\n" +
                        "<p class=\"x\" onclick=\"if(a<b){}\" title='>'>Hej <b>du</b></p>\n" +
                        "<img src=x.png/><my-box>1 < 2</my-box>\n</body>\n</html>";

    [Fact]
    public void Instrument_MarksEachElementWithTheOffsetOfItsOpeningBracket()
    {
        var html = PreviewInstrumentation.Instrument(Page);

        // Only the nine real elements are marked, and each mark is the index in Page of that
        // element's '<'.
        var marks = Regex.Matches(html, @"<([a-zA-Z][\w-]*) data-wf=""(\d+)""").ToList();
        Assert.Equal(new[] { "html", "head", "title", "script", "body", "p", "b", "img", "my-box" },
            marks.Select(m => m.Groups[1].Value));
        Assert.All(marks, m =>
            Assert.StartsWith("<" + m.Groups[1].Value, Page[int.Parse(m.Groups[2].Value)..]));

        // Without the marks and the script the page is unchanged.
        var script = html.IndexOf("<script>\n(function", StringComparison.Ordinal);
        Assert.True(script > 0 && script < html.IndexOf("</body>", StringComparison.Ordinal));
        var end = html.IndexOf("</script>", script, StringComparison.Ordinal) + "</script>\n".Length;
        // Removing the inserted script, with its trailing newline, and all the marks gives Page
        // back character for character.
        Assert.Equal(Page, Regex.Replace(html.Remove(script, end - script), @" data-wf=""\d+""", ""));
        Assert.Contains("window.__wf", html);
        Assert.Contains("chrome.webview.postMessage", html);
    }

    [Fact]
    public void Instrument_AppendsTheScriptToAPageWithoutBody()
    {
        var html = PreviewInstrumentation.Instrument("<h1>Rubrik</h1>");

        // With no </body>, the script goes at the very end.
        Assert.StartsWith("<h1 data-wf=\"0\">Rubrik</h1><script>", html);
        Assert.EndsWith("</script>\n", html);
    }

    /// <summary>
    /// from is the index just after the opening tag, and the result is the index of the matching
    /// closing tag's '&lt;', or -1 if there is none. In the first case the inner div closes at 11
    /// and the commented &lt;/div&gt; is skipped. &lt;DIV\n&gt; then opens another div that closes
    /// at 39, and the outer div closes at 45.
    /// </summary>
    [Theory]
    [InlineData("<div><div>a</div><!-- </div> --><DIV\n>b</div></div>x", "div", 5, 45)]
    [InlineData("<p>a <span>b</span> c</p>", "p", 3, 21)]
    [InlineData("<p>a <pre>b</pre></p>", "p", 3, 17)]
    [InlineData("<div><div>a</div>", "div", 5, -1)]
    public void FindClosingTag_CountsNestedElementsOfTheSameName(string text, string tag, int from, int expected) =>
        Assert.Equal(expected, PreviewInstrumentation.FindClosingTag(text, tag, from));

    [Fact]
    public void PreviewPages_EmbedCodeWithoutEndingTheirElementsEarly()
    {
        // "</script>" in the code is written as "<\/script>" so the script element does not end
        // early, and the file name is HTML-escaped.
        var js = PreviewPages.JsConsole("console.log('</script>'); console.warn(1); console.error(2);", "a<b.js");
        Assert.Contains("console.log('<\\/script>'); console.warn(1); console.error(2);", js);
        Assert.Contains("a&lt;b.js", js);
        Assert.All(new[] { "'log'", "'info'", "'warn'", "'error'", "addEventListener('error'" }, s => Assert.Contains(s, js));
        // Error lines are counted from the user's first line.
        var first = int.Parse(Regex.Match(js, @"first = (\d+);").Groups[1].Value);
        Assert.StartsWith("console.log(", js.Split('\n')[first - 1]);

        var css = PreviewPages.CssDemo("p::after { content: '</STYLE>'; }");
        Assert.Contains("content: '<\\/STYLE>'", css);
        // A case-insensitive search finds only one </style>, so "</STYLE>" in the CSS was escaped
        // too.
        Assert.Single(Regex.Matches(css, "</style>", RegexOptions.IgnoreCase));
        Assert.All(new[] { "<h1>", "<ul>", "<a ", "<button", "<input", "<table>" }, s => Assert.Contains(s, css));
    }
}
