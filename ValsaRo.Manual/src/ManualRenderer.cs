/*
 * Builds the complete HTML page for the manual. ToHtml sends the Markdown to MarkdownParser.ToBody
 * for the body, while NotFoundPage writes a short body of its own. Both then pass through Page,
 * which wraps the body with a style sheet filled from a ManualTheme, the optional floating button
 * and the scroll script. Slug is public because MarkdownParser calls it to build heading ids. The
 * script's anchor links and its table-of-contents lookup scroll to those ids. A null theme always
 * falls back to the shared ManualTheme.Dark instance.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ValsaRo.Manual;

/// <summary>
/// Converts the manual's Markdown into the HTML page shown by the app.
///
/// Styling lives entirely in <see cref="ManualTheme"/>; the converter only emits
/// semantic tags.
/// </summary>
public static class ManualRenderer
{
    /// <summary>Manual markdown to a full themed, click-to-scroll HTML page.
    /// <paramref name="markdown"/> is the source, <paramref name="title"/> is the page
    /// <c>&lt;title&gt;</c> string, <paramref name="theme"/> is the theme; null means
    /// <see cref="ManualTheme.Dark"/>.</summary>
    public static string ToHtml(string markdown, string title, ManualTheme? theme = null)
    {
        // Every caller that passes no theme gets the same shared default instance.
        theme ??= ManualTheme.Dark;
        // Page puts the body before the button and the script, so the script's lookups of tocTop
        // and of the contents heading run after those elements exist. The script takes DUR and OFF
        // from the theme. It clamps each target to the scrollable range and sets the final
        // position after DUR+120 ms if the animation has not finished by then. The button scrolls
        // to the element with id "table-of-contents", which is the slug of a "Table of Contents"
        // heading. If there is none, it scrolls to any h1-h4, p or strong with that exact text,
        // and otherwise to the top.
        return Page(title, Body(markdown), theme);
    }

    /// <summary>
    /// The themed page to show when the manual file is missing.
    /// <paramref name="fileName"/> is the file that was not found,
    /// <paramref name="title"/> the page heading and title.
    /// </summary>
    public static string NotFoundPage(string fileName, string title, ManualTheme? theme = null)
    {
        theme ??= ManualTheme.Dark;
        // The title and the file name are HTML-encoded because both land inside markup. Page
        // separately encodes the title again for the title element.
        var body = $"<h1>{WebUtility.HtmlEncode(title)}</h1><p>" +
                   $"The manual file <code>{WebUtility.HtmlEncode(fileName)}</code> was not found next to the application.</p>";
        // Using the same Page wrapper as ToHtml gives the missing-file message the same colours,
        // button and script.
        return Page(title, body, theme);
    }

    // Manual markdown to the page body (no <html> wrapper). Uses the native converter.
    private static string Body(string markdown) => MarkdownParser.ToBody(markdown);

    /// <summary>A URL-safe slug for a heading id.</summary>
    public static string Slug(string text)
    {
        // The result is never longer than the input, because each kept character maps to one
        // character and runs of separators collapse to one dash.
        var sb = new StringBuilder(text.Length);
        var lastDash = false;
        // The text is lower-cased first. Letters, digits and underscores are kept, spaces and
        // hyphens become dashes, and every other character is dropped. For example, "Getting
        // Started: FAQ" gives "getting-started-faq".
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch) || ch == '_')
            {
                sb.Append(ch);
                lastDash = false;
            }
            else if (ch == ' ' || ch == '-')
            {
                // The length check prevents a leading dash, and lastDash collapses runs of
                // separators. For example, "a -- b" gives "a-b".
                if (!lastDash && sb.Length > 0)
                    sb.Append('-');
                lastDash = true;
            }
        }
        // The trim removes a trailing dash left by a final space or hyphen, so "Intro -" becomes
        // "intro". A heading with no kept characters yields an empty string.
        return sb.ToString().Trim('-');
    }

    // Wraps HTML content, embedding the JS scroller. Live colours come from the theme.
    private static string Page(string title, string body, ManualTheme theme) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"color-scheme\" content=\"dark\">" +
        $"<title>{WebUtility.HtmlEncode(title)}</title>" +
        "<style>" +
        $"body{{background:{theme.Background};color:{theme.Foreground};font-family:{theme.FontFamily};margin:0;padding:24px;line-height:1.5;}}" +
        theme.HeadingCss() +
        $"hr{{border:0;border-top:1px solid {theme.Border};margin:18px 0;}}" +
        $"table{{border-collapse:collapse;width:100%;margin:8px 0 18px;}}th,td{{border:1px solid {theme.Border};padding:6px 10px;text-align:left;vertical-align:top;font-size:13px;}}th{{background:{theme.PanelBackground};color:{theme.Muted};}}tr:nth-child(even) td{{background:{theme.PanelAlternate};}}" +
        $"code{{background:{theme.PanelBackground};color:{theme.CodeForeground};padding:1px 5px;border-radius:3px;font-family:{theme.CodeFontFamily};font-size:12px;word-break:break-all;}}" +
        $"pre{{background:{theme.PanelBackground};border:1px solid {theme.Border};border-radius:6px;padding:10px 14px;margin:10px 0;overflow-x:auto;}}" +
        $"pre code{{display:block;background:none;color:{theme.CodeForeground};padding:0;border-radius:0;font-size:12.5px;line-height:1.55;white-space:pre;word-break:normal;}}" +
        $"a{{color:{theme.Accent};text-decoration:none;}}a:visited{{color:{theme.Accent};}}a:hover{{text-decoration:underline;}}a:hover code{{text-decoration:underline;}}" +
        "ul,ol{margin:0 0 10px;}li{margin:0 0 2px 0;}ol{padding-left:24px;}ul{padding-left:28px;}" +
        $"strong{{color:{theme.StrongForeground};}}small{{font-size:0.82em;color:{theme.Muted};}}img{{max-width:100%;height:auto;}}" +
        $"blockquote{{margin:10px 0;padding:8px 14px;border-left:3px solid {theme.Accent};background:{theme.QuoteBackground};color:{theme.QuoteForeground};border-radius:0 4px 4px 0;}}blockquote p{{margin:0;}}blockquote p+p{{margin-top:6px;}}" +
        "html{scroll-behavior:auto;}" +
        $".toctop{{position:fixed;right:18px;bottom:25vh;width:42px;height:42px;border-radius:50%;background:{theme.PanelBackground};cursor:pointer;border:1px solid {theme.Border};display:flex;align-items:center;justify-content:center;opacity:0.85;text-decoration:none;}}.toctop:hover{{opacity:1;background:{theme.Border};}}" +
        "</style></head><body>" +
        body +
        (theme.ShowTocButton ? TocButton(theme) : "") +
        Script(theme) +
        "</body></html>";

    /// <summary>Floating back-to-top button - with the arrow coloured by theme.</summary>
    private static string TocButton(ManualTheme theme) =>
        "<a href=\"#\" class=\"toctop\" id=\"tocTop\" title=\"Back to Table of Contents (or top)\" aria-label=\"Back to Table of Contents or top\">" +
        $"<svg width=\"20\" height=\"20\" viewBox=\"0 0 20 20\"><path d=\"M10,4 L16,11 L12.5,11 L12.5,16 L7.5,16 L7.5,11 L4,11 Z\" fill=\"{theme.Accent}\"/></svg></a>";

    /// <summary>
    /// The page script, parameterised from the theme: ease-in-out click scrolling
    /// to in-page anchors that respects <c>prefers-reduced-motion</c> and keeps a
    /// gap above the target, and the back-to-top button.
    /// </summary>
    private static string Script(ManualTheme theme) =>
        "<script>(function(){var DUR=" + theme.ScrollDurationMs.ToString(CultureInfo.InvariantCulture) +
        ",OFF=" + theme.ScrollOffsetPx.ToString(CultureInfo.InvariantCulture) + ";" +
        "var reduce=window.matchMedia&&window.matchMedia('(prefers-reduced-motion: reduce)').matches;" +
        "function goTo(y){y=Math.max(0,Math.min(y,document.documentElement.scrollHeight-window.innerHeight));var from=window.pageYOffset,d=y-from,t0=null;" +
        "if(reduce||DUR<=0||Math.abs(d)<2){window.scrollTo(0,y);return;}" +
        "var done=false;function step(ts){if(t0===null)t0=ts;var p=Math.min(1,(ts-t0)/DUR);var e=p<0.5?2*p*p:1-Math.pow(-2*p+2,2)/2;window.scrollTo(0,from+d*e);" +
        "if(p<1){requestAnimationFrame(step);}else{done=true;}}requestAnimationFrame(step);" +
        "setTimeout(function(){if(!done)window.scrollTo(0,y);},DUR+120);}" +
        "function goToEl(el){goTo(el.getBoundingClientRect().top+window.pageYOffset-OFF);}" +
        "document.addEventListener('click',function(e){var a=e.target&&e.target.closest?e.target.closest('a'):null;if(!a)return;var h=a.getAttribute('href');if(!h||h.charAt(0)!=='#'||h.length<2)return;var el=document.getElementById(h.substring(1));if(!el)return;e.preventDefault();goToEl(el);if(history.replaceState)history.replaceState(null,'',h);});" +
        "var t=document.getElementById('table-of-contents');if(!t){var els=document.querySelectorAll('h1,h2,h3,h4,p,strong');for(var i=0;i<els.length;i++){if((els[i].textContent||'').trim().toLowerCase()==='table of contents'){t=els[i];break;}}}" +
        "var b=document.getElementById('tocTop');if(b){b.addEventListener('click',function(e){e.preventDefault();if(t){goToEl(t);}else{goTo(0);}});}})();" +
        "</script>";
}
