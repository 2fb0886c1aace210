/*
 * Checks CodeFormatter.Reindent. It strips each line's old indentation and trailing spaces, then
 * indents the line again by depth: tag depth in HTML, bracket depth in script, CSS and PHP code,
 * and no change inside pre.
 */
using WebForge.Models;
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class CodeFormatterTests
{
    /// <summary>
    /// Input lines are joined with CRLF, but the output uses "\n" and two spaces, so every
    /// expectation also shows line endings being rewritten.
    /// </summary>
    private static string Format(LanguageKind language, params string[] lines) =>
        CodeFormatter.Reindent(string.Join("\r\n", lines), language, "  ", "\n");

    [Fact]
    public void Reindent_IndentsHtmlByTagDepth()
    {
        Assert.Equal("<ul>\n  <li>a</li>\n  <li>\n    b\n  </li>\n</ul>",
            Format(LanguageKind.Html, "<ul>", "<li>a</li>", "    <li>", "b", "</li>", "</ul>"));
    }

    [Fact]
    public void Reindent_VoidSelfClosingCommentsAndStrayClosers()
    {
        // The img void tag and the self-closing br open nothing, and the tag inside the comment is
        // ignored. The extra </div> and the "x" after it stay at depth zero instead of going
        // negative.
        Assert.Equal("<div>\n  <img src=\"a.png\">\n  <br/>\n  <!-- <section> -->\n  <p>t</p>\n</div>\n</div>\nx",
            Format(LanguageKind.Html, "<div>", "<img src=\"a.png\">", "<br/>", "<!-- <section> -->", "<p>t</p>", "</div>", "</div>", "x"));
    }

    [Fact]
    public void Reindent_LeadingClosersOutdentOnePerTag()
    {
        // After "<b>x" the depth is 3. The line "</b></li>" starts with two closing tags, so it is
        // written at depth 1, one level out for each leading closer.
        Assert.Equal("<ul>\n  <li>\n    <b>x\n  </b></li>\n</ul>",
            Format(LanguageKind.Html, "<ul>", "<li>", "<b>x", "</b></li>", "</ul>"));
    }

    [Fact]
    public void Reindent_BlankLinesAndTrailingSpacesAndNewline()
    {
        Assert.Equal("<div>\r\n\r\n\t<p>x</p>\r\n</div>",
            CodeFormatter.Reindent("<div>  \n   \n<p>x</p>   \n</div>", LanguageKind.Html, "\t", "\r\n"));
    }

    [Fact]
    public void Reindent_LeavesPreformattedTextAlone()
    {
        Assert.Equal("<div>\n  <pre>\n x\n      y</pre>\n  <p>z</p>\n</div>",
            Format(LanguageKind.Html, "<div>", "<pre>", " x", "      y</pre>", "<p>z</p>", "</div>"));
    }

    [Fact]
    public void Reindent_ScriptBlocksAddBracketDepth()
    {
        // Inside script, braces count toward depth, but not those in strings, line comments or
        // block comments. A block comment's later line gets one extra space.
        Assert.Equal("<body>\n  <script>\n    if (a) {\n      f(\"}\", '{'); // }\n      /* {\n       */\n    }\n  </script>\n  <p></p>\n</body>",
            Format(LanguageKind.Html, "<body>", "<script>", "if (a) {", "f(\"}\", '{'); // }", "/* {", "*/", "}", "</script>", "<p></p>", "</body>"));
    }

    [Fact]
    public void Reindent_CssFileIsOneBlock()
    {
        // Parentheses add a level too, so "1);" sits one deeper than "b: x(". The // inside url()
        // is not taken as a comment.
        Assert.Equal("a {\n  color: red;\n  b: x(\n    1);\n  c: url(http://x/y.png);\n}\n@media x {\n  p { m: 0 }\n}",
            Format(LanguageKind.Css, "a {", "color: red;", "b: x(", "1);", "c: url(http://x/y.png);", "}", "@media x {", "p { m: 0 }", "}"));
    }

    [Fact]
    public void Reindent_PhpBlockEndsAtTheClosingTag()
    {
        Assert.Equal("<div>\n  <?php\n  foreach ($a as $b) {\n    echo $b;\n  }\n  ?>\n  <p></p>\n</div>",
            Format(LanguageKind.Php, "<div>", "<?php", "foreach ($a as $b) {", "echo $b;", "}", "?>", "<p></p>", "</div>"));
    }
}
