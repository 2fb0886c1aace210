/*
 * Checks Emmet.Expand, which turns an abbreviation into HTML with children indented four spaces,
 * "\n" line ends and "§" marking where the caret goes. It returns null when the text is not an
 * abbreviation.
 */
using WebForge.Services;
using Xunit;

namespace WebForge.Tests;

public class EmmetTests
{
    [Fact]
    public void Expand_NestsChildrenAndPutsTheCaretInTheFirstEmptySpot()
    {
        // Only the first li gets "§", because the caret goes to the first empty spot and nowhere
        // else.
        Assert.Equal("<ul>\n    <li>§</li>\n    <li></li>\n</ul>", Emmet.Expand("ul>li*2"));
    }

    /// <summary>
    /// The caret takes the first empty content or attribute value: none with {Hej}, the bare
    /// download attribute's value, or img's src. $ becomes a 1-based number, and *0 still writes
    /// one element.
    /// </summary>
    [Theory]
    [InlineData("div#main.a.b", "<div id=\"main\" class=\"a b\">§</div>")]
    [InlineData("P{Hej}", "<p>Hej</p>")]
    [InlineData("a[href=x target='_blank' data-x=\"1 2\" download]", "<a href=\"x\" target=\"_blank\" data-x=\"1 2\" download=\"§\"></a>")]
    [InlineData("img", "<img src=\"§\" alt=\"\">")]
    [InlineData("video[autoplay]", "<video autoplay src=\"§\" controls></video>")]
    [InlineData("li.item$*2", "<li class=\"item1\">§</li>\n<li class=\"item2\"></li>")]
    [InlineData("li*0", "<li>§</li>")]
    public void Expand_WritesIdClassesAttributesTextAndNumbers(string abbreviation, string expected)
    {
        Assert.Equal(expected, Emmet.Expand(abbreviation));
    }

    /// <summary>
    /// With no tag name, the tag comes from the parent: div at top level, li in ul, tr in table, td
    /// in tr, option in select.
    /// </summary>
    [Theory]
    [InlineData(".x", "<div class=\"x\">§</div>")]
    [InlineData("ul>.a", "<ul>\n    <li class=\"a\">§</li>\n</ul>")]
    [InlineData("table>.r>.c", "<table>\n    <tr class=\"r\">\n        <td class=\"c\">§</td>\n    </tr>\n</table>")]
    [InlineData("select>#o", "<select>\n    <option id=\"o\">§</option>\n</select>")]
    public void Expand_ImplicitTagFollowsTheParent(string abbreviation, string expected)
    {
        Assert.Equal(expected, Emmet.Expand(abbreviation));
    }

    /// <summary>
    /// Each ^ climbs one level before the next sibling is added. {text} given before &gt; stays on
    /// the opening tag's line while the children go below it.
    /// </summary>
    [Theory]
    [InlineData("div>p+span", "<div>\n    <p>§</p>\n    <span></span>\n</div>")]
    [InlineData("div>p^span", "<div>\n    <p>§</p>\n</div>\n<span></span>")]
    [InlineData("div>p>em^^span", "<div>\n    <p>\n        <em>§</em>\n    </p>\n</div>\n<span></span>")]
    [InlineData("div{T}>br", "<div>T\n    <br>\n</div>")]
    public void Expand_SiblingsClimbAndParentText(string abbreviation, string expected)
    {
        Assert.Equal(expected, Emmet.Expand(abbreviation));
    }

    [Fact]
    public void Expand_RepeatsChildrenUnderEveryParent()
    {
        var result = Emmet.Expand("ul*2>li*3")!;

        Assert.Equal(6, result.Split("<li>").Length - 1);
        Assert.Equal(2, result.Split("<ul>").Length - 1);
        // ul*2>li*3 repeats the three li under each ul, 6 in all, while li*500 yields only 100.
        Assert.Equal(100, Emmet.Expand("li*500")!.Split("<li>").Length - 1);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("hello")]
    [InlineData("li*")]
    [InlineData("a[href")]
    [InlineData(">>")]
    [InlineData("div.")]
    [InlineData("div%p")]
    public void Expand_ReturnsNullForWhatIsNotAnAbbreviation(string text)
    {
        Assert.Null(Emmet.Expand(text));
    }

    /// <summary>
    /// 150 one-letter siblings (299 characters) are accepted, and 151 (301 characters) are refused.
    /// </summary>
    [Fact]
    public void Expand_RefusesOverlongInput()
    {
        Assert.NotNull(Emmet.Expand(string.Join("+", Enumerable.Repeat("b", 150))));
        Assert.Null(Emmet.Expand(string.Join("+", Enumerable.Repeat("b", 151))));
    }
}
