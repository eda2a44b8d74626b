using System.Text.RegularExpressions;

namespace JalneTec.UsbUtility.Device.Firmware;

/// <summary>Release notes, written in Markdown, as plain text for a text block.</summary>
public static class ReleaseNotes {
    private static readonly Regex Heading = new(@"^\s{0,3}#{1,6}\s+(.*?)(\s+#+)?$");
    private static readonly Regex Bullet = new(@"^(\s*)[-*+]\s+");
    private static readonly Regex Link = new(@"!?\[([^\]]*)\]\([^)]*\)");
    private static readonly Regex Bold = new(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1");
    private static readonly Regex Italic = new(@"(?<![\w*])([*_])(?=\S)(.+?)(?<=\S)\1(?![\w*])");
    private static readonly Regex Code = new(@"(`+)(.+?)\1");

    /// <summary>
    /// Headings without their #, list bullets as "• ", links as their text, and bold, italic and
    /// code marks dropped; paragraphs stay apart by one blank line.
    /// </summary>
    public static string ToPlainText(string markdown) {
        var lines = new List<string>();
        foreach (string raw in markdown.ReplaceLineEndings("\n").Split('\n')) {
            string line = Bullet.Replace(Heading.Replace(raw.TrimEnd(), "$1"), "$1• ");
            line = Code.Replace(Italic.Replace(Bold.Replace(Link.Replace(line, "$1"), "$2"), "$2"), "$2");
            // A run of blank lines becomes one, and none lead.
            if (line.Length > 0 || (lines.Count > 0 && lines[^1].Length > 0)) lines.Add(line);
        }
        return string.Join("\n", lines).TrimEnd();
    }
}
