/*
 * Converts the manual's Markdown into body HTML in one forward pass over its lines. ToBody treats
 * each trimmed line as blank, rule, fence, heading, quote, table, list item or paragraph text. It
 * keeps only two pieces of open-block state: a paragraph flag and a stack of open lists, which
 * every other block closes first. Inline text goes through MdInline, which encodes it, hides code
 * spans and escapes behind control-character markers, applies emphasis, images and links, restores
 * a fixed tag set and swaps the markers back. Heading ids come from ManualRenderer.Slug and are
 * numbered by UniqueId when repeated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaRo.Manual;

/// <summary>
/// A small native Markdown converter producing the manual body HTML - semantic tags
/// only (h1-h6, p, table, pre/code, ul/ol/li, blockquote, hr, strong/em). All styling
/// is applied by <see cref="ValsaRo.Manual.ManualRenderer"/>.
/// </summary>
internal static class MarkdownParser
{
    // Inline HTML tags let through as real markup. They are safe styling
    // markup, not script.
    private static readonly string[] SafeInlineTags =
        ["small", "sub", "sup", "em", "strong", "b", "i", "u", "kbd", "mark"];

    public static string ToBody(string markdown)
    {
        var sb = new StringBuilder();
        bool inPara = false;

        // Each entry is an open list with its type and the leading-space count of its first item.
        // The last entry is the innermost list, and every entry still has one <li> open.
        var listStack = new List<(bool isOrdered, int indent)>();

        // Closes all open lists, innermost first, including each one's unclosed <li>.
        void CloseList()
        {
            while (listStack.Count > 0)
            {
                sb.Append(listStack[^1].isOrdered ? "</li></ol>" : "</li></ul>");
                listStack.RemoveAt(listStack.Count - 1);
            }
        }

        void ClosePara()
        {
            if (inPara)
            {
                sb.Append("</p>");
                inPara = false;
            }
        }

        var headingIds = new Dictionary<string, int>(StringComparer.Ordinal);
        // Line endings are normalised before splitting. Lines are trimmed below, so the raw line
        // is used only for list indentation and fenced code content.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // A blank line ends the paragraph and all open lists, so a list never continues past a
            // blank line.
            if (line.Length == 0)
            {
                CloseList();
                ClosePara();
                continue;
            }
            // Only these exact trimmed strings make a rule. For example, "- - -" is instead read
            // as a list item.
            if (line is "---" or "***" or "___")
            {
                CloseList();
                ClosePara();
                sb.Append("<hr>");
                continue;
            }

            // Fenced code block
            if (line.StartsWith("```"))
            {
                CloseList();
                ClosePara();
                var code = new List<string>();
                // Lines after the opening fence are kept untrimmed up to a line whose trimmed text
                // starts with ```. The for loop's increment then skips that closing fence. Without
                // a closing fence, the block runs to the end of the input. Any text after the
                // opening ``` is ignored.
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```"))
                    code.Add(lines[i++]);
                // Code is encoded as one block and never gets inline processing.
                sb.Append("<pre><code>").Append(WebUtility.HtmlEncode(string.Join("\n", code))).Append("</code></pre>");
                continue;
            }

            // Heading
            int h = 0;
            while (h < line.Length && line[h] == '#') h++;
            // A heading needs one to six '#' followed directly by a space, so "#Title" and
            // "####### x" fall through to paragraph text.
            if (h is >= 1 and <= 6 && h < line.Length && line[h] == ' ')
            {
                CloseList();
                ClosePara();
                var text = line[(h + 1)..].Trim();
                // The id comes from the raw heading text before inline markup, so "**Bold** Title"
                // gets "bold-title". Two headings named "Options" get "options" and "options-1".
                sb.Append($"<h{h} id=\"{UniqueId(headingIds, ManualRenderer.Slug(text))}\">")
                  .Append(MdInline(text))
                  .Append($"</h{h}>");
                continue;
            }

            // Block quote
            if (line.StartsWith(">"))
            {
                CloseList();
                ClosePara();
                var quote = new List<string>();
                while (i < lines.Length && lines[i].Trim().StartsWith(">"))
                {
                    // Strips the '>' and at most one following space. A second '>' stays as text.
                    var t = lines[i].Trim()[1..];
                    if (t.StartsWith(" ")) t = t[1..];
                    quote.Add(t.Trim());
                    i++;
                }
                // The loop stops one line past the quote, so i steps back to leave that line for
                // the for loop's own increment.
                i--;
                // Empty quote lines are dropped and the rest are joined with spaces. A multi-line
                // quote therefore renders as one run of text with no <p> inside.
                var rendered = string.Join(" ", quote.Where(p => p.Length > 0).Select(MdInline));
                sb.Append("<blockquote>").Append(rendered).Append("</blockquote>");
                continue;
            }

            // Table
            if (line.StartsWith("|"))
            {
                CloseList();
                ClosePara();
                var rows = new List<string>();
                while (i < lines.Length && lines[i].Trim().StartsWith("|"))
                    rows.Add(lines[i++].Trim());
                // As with quotes, i steps back so the first non-table line is handled by the next
                // iteration.
                i--;
                MdTable(sb, rows);
                continue;
            }

            // List item handling
            int indentLevel = 0;
            while (indentLevel < lines[i].Length && lines[i][indentLevel] == ' ') indentLevel++;

            // Unordered markers are *, + or - followed by a space. Ordered items need digits, a
            // period and whitespace. Indentation is counted on the raw line because line is
            // already trimmed.
            bool isUnordered = line.Length >= 2 && (line[0] == '*' || line[0] == '+' || line[0] == '-') && line[1] == ' ';
            var orderedMatch = isUnordered ? null : Regex.Match(line, @"^(\d+)\.\s+(.*)$");
            if (isUnordered || (orderedMatch != null && orderedMatch.Success))
            {
                ClosePara();
                bool isOrdered = !isUnordered;

                var contentText = isUnordered ? line[2..] : orderedMatch!.Groups[2].Value;

                // Adjust list level
                while (listStack.Count > 0 && indentLevel < listStack[^1].indent)
                {
                    // Lists indented deeper than this item are closed first. For example, an item
                    // at 0 spaces after items at 2 closes the inner list and continues the outer
                    // one.
                    sb.Append(listStack[^1].isOrdered ? "</li></ol>" : "</li></ul>");
                    listStack.RemoveAt(listStack.Count - 1);
                }

                // Same indent and same type only closes the previous <li>. Same indent but a
                // different type closes that list, so the block below opens a new one.
                if (listStack.Count > 0 && indentLevel == listStack[^1].indent && isOrdered == listStack[^1].isOrdered)
                {
                    // Same level, same list type
                    sb.Append("</li><li>");
                }
                else if (listStack.Count > 0 && indentLevel == listStack[^1].indent)
                {
                    // Same level, different type: close it and open the new one
                    sb.Append(listStack[^1].isOrdered ? "</li></ol>" : "</li></ul>");
                    listStack.RemoveAt(listStack.Count - 1);
                }

                // Open a new list unless the item continues the current one
                if (listStack.Count == 0 || indentLevel > listStack[^1].indent)
                {
                    // A deeper indent opens the new list inside the still-open parent <li>. An
                    // ordered list keeps only its first number, so "3. x" opens <ol start="3"> and
                    // later numbers are ignored.
                    sb.Append(isOrdered ? $"<ol start=\"{orderedMatch!.Groups[1].Value}\">" : "<ul>");
                    listStack.Add((isOrdered, indentLevel));
                    sb.Append("<li>");
                }

                sb.Append(MdInline(contentText));
                continue;
            }

            // Plain text ends every open list, so an indented line following an item starts a
            // paragraph instead of continuing the item.
            CloseList();
            if (!inPara)
            {
                sb.Append("<p>");
                inPara = true;
            }
            else
            {
                // Consecutive text lines join into one paragraph, separated by a space.
                sb.Append(' ');
            }
            sb.Append(MdInline(line));
        }

        CloseList();
        ClosePara();
        return sb.ToString();
    }

    // Keeps emitted heading ids unique by numbering repeats.
    private static string UniqueId(Dictionary<string, int> ids, string slug)
    {
        // An empty slug is returned unnumbered and not recorded, so such headings get an empty id
        // attribute.
        if (slug.Length == 0)
            return slug;
        if (!ids.TryGetValue(slug, out var n))
        {
            ids[slug] = 1;
            return slug;
        }
        // n counts earlier uses, so the third "setup" heading becomes "setup-2".
        ids[slug] = n + 1;
        return slug + "-" + n.ToString(CultureInfo.InvariantCulture);
    }

    private static void MdTable(StringBuilder sb, List<string> rows)
    {
        // The second row is taken as the separator and never read, so fewer than two rows emit
        // nothing. Column counts are not compared; each row emits as many cells as it splits into.
        if (rows.Count < 2) return;
        sb.Append("<table><thead><tr>");
        foreach (var c in MdCells(rows[0])) sb.Append("<th>").Append(MdInline(c)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        for (int r = 2; r < rows.Count; r++)
        {
            sb.Append("<tr>");
            foreach (var c in MdCells(rows[r])) sb.Append("<td>").Append(MdInline(c)).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
    }

    private static List<string> MdCells(string row)
    {
        var s = row.Trim();
        if (s.StartsWith("|")) s = s[1..];
        // A trailing "\|" is an escaped pipe, not the closing border, so it is left for the loop
        // below.
        if (s.EndsWith("|") && !s.EndsWith("\\|")) s = s[..^1];
        var cells = new List<string>();
        var cell = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // An escaped pipe becomes a literal '|' inside the cell, so "| a \| b | c |" gives the
            // cells "a | b" and "c". Other backslashes are copied through for MdInline.
            if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '|')
            {
                cell.Append('|');
                i++;
                continue;
            }
            if (s[i] == '|')
            {
                cells.Add(cell.ToString().Trim());
                cell.Clear();
                continue;
            }
            cell.Append(s[i]);
        }
        cells.Add(cell.ToString().Trim());
        return cells;
    }

    // Inline markup on HTML-encoded text; code is stashed first so
    // emphasis inside backticks stays literal.
    private static string MdInline(string text)
    {
        // Encoding comes first, so every later pattern runs on encoded text and only the markup
        // added here becomes real HTML.
        string t = WebUtility.HtmlEncode(text);
        List<string> codes = new();
        // Code spans are swapped for markers holding their list index before any other rule runs.
        // Asterisks, brackets and backslashes inside backticks therefore stay literal.
        t = Regex.Replace(t, @"`(.+?)`", m => { codes.Add(m.Groups[1].Value); return "\x01" + (codes.Count - 1) + "\x01"; });
        // A backslash before ASCII punctuation becomes a marker holding that character's code, so
        // an escaped asterisk cannot start emphasis. A backslash before anything else is kept
        // unchanged.
        t = Regex.Replace(t, @"\\(.)", m =>
        {
            var ch = m.Groups[1].Value;
            if (!"!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".Contains(ch[0]))
                return m.Value;
            var c = "\x02";
            return c + (int)ch[0] + "\x02";
        });
        // Triple, double and then single asterisks are matched in that order, so longer markers
        // are consumed before shorter patterns can split them. Matches are lazy and stay within
        // one line.
        t = Regex.Replace(t, @"\*\*\*(.+?)\*\*\*", "<strong><em>$1</em></strong>");
        t = Regex.Replace(t, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        // One-marker italics use an asterisk only.
        t = Regex.Replace(t, @"\*(.+?)\*", "<em>$1</em>");

        // Images run before links because the link pattern would otherwise match the bracketed
        // part after '!'.
        t = Regex.Replace(t, @"!\[([^\]]*)\]\(([^)]+)\)", m => $"<img src=\"{m.Groups[2].Value}\" alt=\"{m.Groups[1].Value}\" style=\"max-width:100%;\">");
        // Targets starting with '#' stay in the page, where the scroll script handles them. Any
        // other target gets target="_blank".
        t = Regex.Replace(t, @"\[([^\]]+)\]\(([^)]+)\)",
            m => { var txt = m.Groups[1].Value; var w = m.Groups[2].Value; var tgt = w.StartsWith("#") ? "" : " target=\"_blank\""; return $"<a href=\"{w}\"{tgt}>{txt}</a>"; });
        // Tags are restored only after emphasis and links, and only the listed tags and the three
        // <br> spellings become markup. Any other tag stays as encoded text.
        t = RestoreInlineTags(t);
        // Escaped characters return only after all markup rules, so they always appear literally.
        t = Regex.Replace(t, @"\x02(\d+)\x02", m => ((char)int.Parse(m.Groups[1].Value)).ToString());
        t = Regex.Replace(t, @"\x01(\d+)\x01", m =>
        {
            var c = codes[int.Parse(m.Groups[1].Value)];
            if (c.StartsWith("http://") || c.StartsWith("https://"))
                return $"<a href=\"{c}\" target=\"_blank\"><code>{c}</code></a>";
            return $"<code>{c}</code>";
        });
        return t;
    }

    // Translates HTML-encoded safe inline tags and line breaks back to actual HTML tags.
    private static string RestoreInlineTags(string t)
    {
        foreach (var tag in SafeInlineTags)
        {
            t = t.Replace($"&lt;{tag}&gt;", $"<{tag}>");
            t = t.Replace($"&lt;/{tag}&gt;", $"</{tag}>");
        }
        return t.Replace("&lt;br&gt;", "<br>").Replace("&lt;br/&gt;", "<br>").Replace("&lt;br /&gt;", "<br>");
    }

}
