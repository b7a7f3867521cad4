/*
 * Checks the manual's Markdown-to-HTML renderer by looking for fragments in its output. It covers
 * the page title, headings with ids made from their text, bold, table cells, numbered lists,
 * inline code, escaping of raw HTML, and the page shown for a file that does not exist.
 */
using ValsaRo.Manual;

namespace PelbeVel.Tests;

public class ManualTests
{
    [Fact]
    public void RendersTheMarkdownSubset()
    {
        var html = ManualRenderer.ToHtml("# Connect\n\nType the **address**.\n\n| Key | Does |\n|---|---|\n| F1 | Help |\n\n1. one\n2. two\n\n`cut`", "Guide");
        Assert.Contains("<title>Guide</title>", html);
        // The heading "Connect" gets the lower-case id "connect".
        Assert.Contains("<h1 id=\"connect\"", html);
        Assert.Contains("<strong>address</strong>", html);
        Assert.Contains("<td>F1</td>", html);
        Assert.Contains("<ol start=\"1\"><li>one", html);
        Assert.Contains("<code>cut</code>", html);
    }

    [Fact]
    public void EscapesHtmlInText()
    {
        var html = ManualRenderer.ToHtml("a <script>x</script> b", "t");
        Assert.DoesNotContain("<script>x", html);
    }

    [Fact]
    public void MissingManualGivesTheNotFoundPage()
    {
        var html = ManualService.RenderFile("no-such-guide.md", "Guide");
        // The not-found page names the file that was asked for.
        Assert.Contains("no-such-guide.md", html);
    }
}
