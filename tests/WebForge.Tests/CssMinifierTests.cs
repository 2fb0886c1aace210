using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class CssMinifierTests
{
    [Fact]
    public void Minify_DropsCommentsSpacesAndTheLastSemicolon()
    {
        // "margin : 0" becomes "margin :0": a space before a colon is kept, the same rule that
        // keeps "a :hover" below, while a space after a colon is dropped.
        const string css = "/* header */\nh1 ,  h2 > a {\n    color: red;\n    margin : 0  auto ;\n}\n\nnav a { padding: 0 }\n";

        Assert.Equal("h1,h2>a{color:red;margin :0 auto}nav a{padding:0}", CssMinifier.Minify(css));
    }

    [Theory]
    [InlineData("a{content: \"x  ;  }\"; }", "a{content:\"x  ;  }\"}")]
    [InlineData("a{content: 'it\\'s  /* x */'}", "a{content:'it\\'s  /* x */'}")]
    [InlineData("a{background: URL( img/a  b.png ) no-repeat}", "a{background:URL( img/a  b.png ) no-repeat}")]
    [InlineData("/*! MIT */\na{b:c}", "/*! MIT */ a{b:c}")]
    [InlineData("a{b:c} /* open", "a{b:c}")]
    public void Minify_KeepsStringsUrlsAndLegalComments(string css, string expected)
    {
        Assert.Equal(expected, CssMinifier.Minify(css));
    }

    [Theory]
    [InlineData("a :hover{x:y}", "a :hover{x:y}")]
    [InlineData("a:hover {x:y}", "a:hover{x:y}")]
    [InlineData("div{width: calc(100% - 2em)}", "div{width:calc(100% - 2em)}")]
    [InlineData("@media screen and (max-width: 600px) { a { b: c; } }", "@media screen and (max-width:600px){a{b:c}}")]
    public void Minify_KeepsTheSpacesThatMatter(string css, string expected)
    {
        Assert.Equal(expected, CssMinifier.Minify(css));
    }
}
