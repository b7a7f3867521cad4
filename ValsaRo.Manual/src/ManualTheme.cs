/*
 * Holds the manual page's colours, fonts, heading rules and scroll settings as read-only values.
 * ManualRenderer reads them while building its style sheet and script. HeadingStyle describes one
 * heading rule with init-only defaults. ManualTheme.HeadingCss turns the Headings array into CSS
 * in array order. The theme's properties are get-only with initialisers, so every instance,
 * including the shared Dark one, carries the same values.
 */
using System.Globalization;
using System.Text;

namespace ValsaRo.Manual;

/// <summary>One heading rule of the manual page: selector, size, colour, weight,
/// margins, spacing, case, bottom border and padding.</summary>
public sealed class HeadingStyle
{
    /// <summary>
    /// Each value is copied into the CSS exactly as written, so it must already be valid CSS text
    /// for its property. Selector may be a list such as "h5,h6".
    /// </summary>
    public string Selector { get; init; } = "h1";
    public string FontSize { get; init; } = "16px";
    public string Colour { get; init; } = "#CDD6F4";
    public string FontWeight { get; init; } = "600";
    /// <summary>
    /// MarginTop and MarginBottom become the first and third parts of a margin shorthand whose left
    /// and right are always 0.
    /// </summary>
    public string MarginTop { get; init; } = "20px";
    public string MarginBottom { get; init; } = "8px";
    public string LetterSpacing { get; init; } = "normal";
    public string TextTransform { get; init; } = "none";
    public string BorderBottom { get; init; } = "none";
    public string PaddingBottom { get; init; } = "0";
}

/// <summary>
/// The styling for the manual page: per-level heading CSS, the text, link, table,
/// code and quote colours, the fonts, the click-scroll timing and whether the
/// back-to-top button shows. The markup itself is built in
/// <see cref="ValsaRo.Manual.ManualRenderer"/>.
/// </summary>
public sealed class ManualTheme
{
    /// <summary>
    /// Emits one rule per Headings entry in array order, so a later entry with the same selector
    /// overrides an earlier one. For h3 this gives
    /// "h3{font-size:16px;color:#B4BEFE;font-weight:600;margin:26px 0
    /// 8px;letter-spacing:normal;text-transform:none;border-bottom:none;padding-bottom:0;scroll-margin-top:18px;}".
    /// </summary>
    internal string HeadingCss()
    {
        var sb = new StringBuilder();
        foreach (var h in Headings)
        {
            // scroll-margin-top uses ScrollOffsetPx, the same value the script uses as OFF. A
            // heading reached through a plain URL fragment therefore keeps the same gap as one
            // reached by a click.
            sb.Append(h.Selector).Append('{')
              .Append("font-size:").Append(h.FontSize).Append(';')
              .Append("color:").Append(h.Colour).Append(';')
              .Append("font-weight:").Append(h.FontWeight).Append(';')
              .Append("margin:").Append(h.MarginTop).Append(" 0 ").Append(h.MarginBottom).Append(';')
              .Append("letter-spacing:").Append(h.LetterSpacing).Append(';')
              .Append("text-transform:").Append(h.TextTransform).Append(';')
              .Append("border-bottom:").Append(h.BorderBottom).Append(';')
              .Append("padding-bottom:").Append(h.PaddingBottom).Append(';')
              .Append("scroll-margin-top:").Append(ScrollOffsetPx.ToString(CultureInfo.InvariantCulture)).Append("px;}");
        }
        return sb.ToString();
    }

    // Surfaces - dark reading palette
    public string Background { get; } = "#0F131E";

    // Foreground text
    public string Foreground { get; } = "#CDD6F4";
    public string Muted { get; } = "#A6ADC8";
    /// <summary>
    /// Accent colours links, the back-to-top arrow and the blockquote's left border.
    /// </summary>
    public string Accent { get; } = "#89B4FA";

    // Tables, code, blockquotes
    public string Border { get; } = "#313244";
    /// <summary>
    /// PanelBackground is shared by table headers, inline code, pre blocks and the round button.
    /// Border is shared by table cells, rules, pre blocks and the button outline, and is also the
    /// button's hover background.
    /// </summary>
    public string PanelBackground { get; } = "#1E1E2E";
    public string PanelAlternate { get; } = "#181825";
    public string CodeForeground { get; } = "#94E2D5";
    public string QuoteBackground { get; } = "#161B2A";
    public string QuoteForeground { get; } = "#BAC2DE";
    public string StrongForeground { get; } = "#FFFFFF";

    /// <summary>
    /// Font lists go into the CSS unchanged, so a name containing spaces must carry its own quotes.
    /// </summary>
    public string FontFamily { get; } = "'Segoe UI',Arial,sans-serif";
    public string CodeFontFamily { get; } = "Consolas,Menlo,monospace";

    /// <summary>The rule for each heading level the markup emits.</summary>
    public HeadingStyle[] Headings { get; } = [
        new HeadingStyle { Selector = "h1", FontSize = "28px", Colour = "#FFFFFF",
            FontWeight = "700", MarginTop = "0", MarginBottom = "18px",
            LetterSpacing = "-0.2px", BorderBottom = "1px solid #313244", PaddingBottom = "12px" },
        new HeadingStyle { Selector = "h2", FontSize = "20px", Colour = "#89B4FA",
            FontWeight = "600", MarginTop = "36px", MarginBottom = "12px",
            BorderBottom = "1px solid #232A3D", PaddingBottom = "7px" },
        new HeadingStyle { Selector = "h3", FontSize = "16px", Colour = "#B4BEFE",
            FontWeight = "600", MarginTop = "26px", MarginBottom = "8px" },
        new HeadingStyle { Selector = "h4", FontSize = "13px", Colour = "#A6ADC8",
            FontWeight = "700", MarginTop = "20px", MarginBottom = "6px",
            LetterSpacing = "0.8px", TextTransform = "uppercase" },
        new HeadingStyle { Selector = "h5,h6", FontSize = "12.5px", Colour = "#A6ADC8",
            FontWeight = "600", MarginTop = "16px", MarginBottom = "4px" },
    ];

    /// <summary>Click-scroll animation length (ms, symmetric ease-in-out); 0 = instant jump.</summary>
    public int ScrollDurationMs { get; } = 320;

    /// <summary>Gap (px) kept above a scrolled-to heading.</summary>
    public int ScrollOffsetPx { get; } = 18;

    /// <summary>Whether the floating return-to-contents button is shown.</summary>
    public bool ShowTocButton { get; } = true;

    /// <summary>The default theme.</summary>
    public static ManualTheme Dark { get; } = new();
}
