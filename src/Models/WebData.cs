/*
 * Static lookup tables of web vocabulary: HTML element names, void elements, global and
 * element-specific attributes, common attribute values, and CSS properties with sample values. The
 * four keyed collections (VoidTags and the three dictionaries) are built with
 * StringComparer.OrdinalIgnoreCase, so "IMG" finds the same entry as "img". HtmlTags and
 * GlobalAttributes are plain arrays with no comparer. AttributeValues is keyed by attribute name
 * alone, not by element, so "type" mixes input types with MIME types such as "text/css" and values
 * like "module". The tables are independent lists; for example, VoidTags names area, base, param
 * and wbr, which HtmlTags lacks.
 */
namespace WebForge.Models;

/// <summary>
/// Each table is a static readonly field initialised when the class is first touched. An element
/// without a TagAttributes key has nothing here beyond GlobalAttributes, and an attribute without
/// an AttributeValues key has no suggested values. CssProperties values are common examples, not a
/// complete list of valid values. Some are partial forms such as "url()" and "linear-gradient()".
/// The "content" value is a pair of quotes, the usual way to write an empty string in CSS.
/// </summary>
public static class WebData
{
    /// <summary>
    /// Element names in ordinal alphabetical order, all lowercase. Unlike VoidTags, this array has
    /// no comparer, so any case-insensitive match must be done by the caller. GlobalAttributes
    /// below likewise holds "data-" as a bare prefix rather than a full attribute name.
    /// </summary>
    public static readonly string[] HtmlTags =
    {
        "a", "abbr", "address", "article", "aside", "audio", "b", "blockquote", "body", "br",
        "button", "canvas", "caption", "cite", "code", "col", "colgroup", "data", "datalist", "dd",
        "details", "dialog", "div", "dl", "dt", "em", "embed", "fieldset", "figcaption", "figure",
        "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6", "head", "header",
        "hr", "html", "i", "iframe", "img", "input", "label", "legend", "li", "link",
        "main", "mark", "meta", "nav", "noscript", "object", "ol", "optgroup", "option", "output",
        "p", "picture", "pre", "progress", "q", "s", "script", "section", "select", "small",
        "source", "span", "strong", "style", "sub", "summary", "sup", "svg", "table", "tbody",
        "td", "template", "textarea", "tfoot", "th", "thead", "time", "title", "tr", "track",
        "u", "ul", "video",
    };

    /// <summary>Element utan stängningstagg.</summary>
    public static readonly HashSet<string> VoidTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta",
        "param", "source", "track", "wbr",
    };

    /// <summary>Attribut som alla element kan ha.</summary>
    public static readonly string[] GlobalAttributes =
    {
        "class", "id", "style", "title", "lang", "hidden", "tabindex", "role",
        "aria-label", "aria-hidden", "data-", "onclick", "contenteditable", "draggable", "dir",
    };

    /// <summary>Attribut som bara finns på vissa element.</summary>
    public static readonly Dictionary<string, string[]> TagAttributes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["a"] = new[] { "href", "target", "rel", "download" },
            ["img"] = new[] { "src", "alt", "width", "height", "loading", "srcset", "sizes" },
            ["link"] = new[] { "rel", "href", "type", "media", "sizes" },
            ["script"] = new[] { "src", "type", "defer", "async" },
            ["meta"] = new[] { "name", "content", "charset", "property", "http-equiv" },
            ["input"] = new[] { "type", "name", "value", "placeholder", "required", "checked", "disabled", "min", "max", "step", "pattern", "autocomplete", "readonly" },
            ["button"] = new[] { "type", "name", "value", "disabled" },
            ["form"] = new[] { "action", "method", "enctype", "novalidate" },
            ["label"] = new[] { "for" },
            ["select"] = new[] { "name", "multiple", "required", "disabled" },
            ["option"] = new[] { "value", "selected", "disabled" },
            ["textarea"] = new[] { "name", "rows", "cols", "placeholder", "required", "maxlength" },
            ["iframe"] = new[] { "src", "width", "height", "allow", "allowfullscreen", "loading" },
            ["video"] = new[] { "src", "controls", "autoplay", "muted", "loop", "poster", "playsinline", "preload" },
            ["audio"] = new[] { "src", "controls", "autoplay", "loop", "muted" },
            ["source"] = new[] { "src", "srcset", "type", "media" },
            ["td"] = new[] { "colspan", "rowspan" },
            ["th"] = new[] { "colspan", "rowspan", "scope" },
            ["html"] = new[] { "lang" },
            ["ol"] = new[] { "start", "reversed", "type" },
            ["time"] = new[] { "datetime" },
            ["details"] = new[] { "open" },
        };

    /// <summary>Vanliga värden för olika attribut.</summary>
    public static readonly Dictionary<string, string[]> AttributeValues =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["target"] = new[] { "_blank", "_self", "_parent", "_top" },
            ["rel"] = new[] { "stylesheet", "icon", "noopener", "noreferrer", "preconnect", "canonical", "manifest" },
            ["type"] = new[] { "text", "email", "password", "number", "tel", "url", "search",
                "date", "time", "checkbox", "radio", "file", "submit", "button", "reset", "hidden",
                "range", "color", "text/css", "text/javascript", "module" },
            ["method"] = new[] { "post", "get" },
            ["loading"] = new[] { "lazy", "eager" },
            ["lang"] = new[] { "sv", "en", "no", "da", "fi", "de" },
            ["name"] = new[] { "viewport", "description", "author", "keywords", "robots", "theme-color" },
            ["autocomplete"] = new[] { "on", "off", "name", "email", "tel", "street-address" },
            ["preload"] = new[] { "none", "metadata", "auto" },
            ["scope"] = new[] { "col", "row" },
            ["dir"] = new[] { "ltr", "rtl" },
        };

    /// <summary>CSS-egenskaper och exempel på värden som ofta används.</summary>
    public static readonly Dictionary<string, string[]> CssProperties =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["display"] = new[] { "block", "inline", "inline-block", "flex", "inline-flex", "grid", "inline-grid", "none", "contents" },
            ["position"] = new[] { "static", "relative", "absolute", "fixed", "sticky" },
            ["top"] = new[] { "0", "auto" }, ["right"] = new[] { "0", "auto" },
            ["bottom"] = new[] { "0", "auto" }, ["left"] = new[] { "0", "auto" },
            ["inset"] = new[] { "0" }, ["z-index"] = new[] { "1", "10", "100", "auto" },
            ["width"] = new[] { "100%", "auto", "fit-content", "max-content", "min-content" },
            ["height"] = new[] { "100%", "auto", "100vh", "fit-content" },
            ["min-width"] = new[] { "0", "100%" }, ["max-width"] = new[] { "100%", "1200px", "none" },
            ["min-height"] = new[] { "100vh", "0" }, ["max-height"] = new[] { "100%", "none" },
            ["margin"] = new[] { "0", "0 auto", "auto" }, ["margin-top"] = new[] { "0", "auto" },
            ["margin-bottom"] = new[] { "0", "auto" }, ["margin-left"] = new[] { "0", "auto" },
            ["margin-right"] = new[] { "0", "auto" },
            ["padding"] = new[] { "0", "8px", "16px", "24px" },
            ["padding-top"] = new[] { "0" }, ["padding-bottom"] = new[] { "0" },
            ["padding-left"] = new[] { "0" }, ["padding-right"] = new[] { "0" },
            ["box-sizing"] = new[] { "border-box", "content-box" },
            ["color"] = new[] { "inherit", "currentColor", "#000", "#fff", "transparent" },
            ["background"] = new[] { "none", "transparent", "#fff", "linear-gradient(135deg, #f76707, #e64980)" },
            ["background-color"] = new[] { "transparent", "#fff", "#000" },
            ["background-image"] = new[] { "url()", "none", "linear-gradient()" },
            ["background-size"] = new[] { "cover", "contain", "auto", "100% 100%" },
            ["background-position"] = new[] { "center", "top", "bottom", "left", "right" },
            ["background-repeat"] = new[] { "no-repeat", "repeat", "repeat-x", "repeat-y" },
            ["border"] = new[] { "0", "none", "1px solid #ddd" },
            ["border-top"] = new[] { "1px solid #ddd" }, ["border-bottom"] = new[] { "1px solid #ddd" },
            ["border-radius"] = new[] { "4px", "8px", "12px", "50%", "999px" },
            ["border-color"] = new[] { "transparent", "currentColor" },
            ["border-width"] = new[] { "1px", "2px" }, ["border-style"] = new[] { "solid", "dashed", "dotted", "none" },
            ["box-shadow"] = new[] { "none", "0 10px 30px rgba(0, 0, 0, .08)" },
            ["outline"] = new[] { "none", "2px solid" },
            ["font-family"] = new[] { "system-ui, sans-serif", "\"Segoe UI\", sans-serif", "Georgia, serif", "monospace" },
            ["font-size"] = new[] { "1rem", "1.25rem", "1.5rem", "2rem", "16px", "small", "large" },
            ["font-weight"] = new[] { "400", "500", "600", "700", "normal", "bold" },
            ["font-style"] = new[] { "normal", "italic" },
            ["line-height"] = new[] { "1.2", "1.5", "1.6", "normal" },
            ["letter-spacing"] = new[] { "0", ".02em", "normal" },
            ["text-align"] = new[] { "left", "center", "right", "justify" },
            ["text-decoration"] = new[] { "none", "underline", "line-through" },
            ["text-transform"] = new[] { "none", "uppercase", "lowercase", "capitalize" },
            ["white-space"] = new[] { "normal", "nowrap", "pre", "pre-wrap" },
            ["word-break"] = new[] { "normal", "break-word", "break-all" },
            ["overflow"] = new[] { "hidden", "auto", "scroll", "visible", "clip" },
            ["overflow-x"] = new[] { "hidden", "auto" }, ["overflow-y"] = new[] { "hidden", "auto" },
            ["opacity"] = new[] { "0", ".5", "1" },
            ["visibility"] = new[] { "visible", "hidden" },
            ["cursor"] = new[] { "pointer", "default", "text", "not-allowed", "grab" },
            ["flex"] = new[] { "1", "0 0 auto", "1 1 0" },
            ["flex-direction"] = new[] { "row", "column", "row-reverse", "column-reverse" },
            ["flex-wrap"] = new[] { "wrap", "nowrap" },
            ["justify-content"] = new[] { "flex-start", "center", "flex-end", "space-between", "space-around", "space-evenly" },
            ["align-items"] = new[] { "stretch", "center", "flex-start", "flex-end", "baseline" },
            ["align-self"] = new[] { "auto", "center", "flex-start", "flex-end", "stretch" },
            ["align-content"] = new[] { "center", "space-between", "stretch" },
            ["place-items"] = new[] { "center", "start", "end" },
            ["gap"] = new[] { "8px", "16px", "24px", "1rem" },
            ["row-gap"] = new[] { "16px" }, ["column-gap"] = new[] { "16px" },
            ["grid-template-columns"] = new[] { "repeat(auto-fit, minmax(240px, 1fr))", "1fr 1fr", "repeat(3, 1fr)" },
            ["grid-template-rows"] = new[] { "auto", "1fr" },
            ["grid-column"] = new[] { "1 / -1", "span 2" }, ["grid-row"] = new[] { "span 2" },
            ["transition"] = new[] { "all .2s ease", "transform .2s", "opacity .3s" },
            ["transform"] = new[] { "none", "translateY(-2px)", "scale(1.05)", "rotate(45deg)" },
            ["animation"] = new[] { "namn 1s ease both" },
            ["object-fit"] = new[] { "cover", "contain", "fill" },
            ["aspect-ratio"] = new[] { "16 / 9", "1", "4 / 3" },
            ["list-style"] = new[] { "none", "disc", "decimal" },
            ["content"] = new[] { "\"\"" },
            ["filter"] = new[] { "none", "blur(4px)", "grayscale(1)" },
            ["backdrop-filter"] = new[] { "blur(10px)" },
            ["user-select"] = new[] { "none", "auto", "text" },
            ["pointer-events"] = new[] { "none", "auto" },
            ["scroll-behavior"] = new[] { "smooth", "auto" },
            ["vertical-align"] = new[] { "middle", "top", "bottom", "baseline" },
            ["float"] = new[] { "left", "right", "none" }, ["clear"] = new[] { "both", "none" },
        };
}
