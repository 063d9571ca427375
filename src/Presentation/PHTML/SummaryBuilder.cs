using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Presentation.PHTML
{
    /// <summary>
    /// A short plain-text summary of an HTML body: its text with the white space collapsed, cut
    /// at a word after MaximumLength characters.
    /// </summary>
    public class SummaryBuilder
    {
        private const int MaximumLength = 200;

        private string _content;

        public SummaryBuilder WithContent(string content)
        {
            _content = content;
            return this;
        }

        public string GetSummary()
        {
            var document = new HtmlDocument();
            document.LoadHtml(_content ?? string.Empty);
            // SelectNodes gives null when nothing matches. The list is copied so nodes can be
            // removed while looping.
            foreach (var node in document.DocumentNode.SelectNodes("//script|//style")?.ToList() ?? new List<HtmlNode>())
            {
                node.Remove();
            }
            // Entities are decoded after the nodes are joined, so "&amp;" counts as one character
            // toward the limit.
            var text = Regex.Replace(WebUtility.HtmlDecode(string.Join(" ", document.DocumentNode.DescendantsAndSelf()
                .Where(n => n.NodeType == HtmlNodeType.Text).Select(n => n.InnerText))), @"\s+", " ").Trim();
            if (text.Length > MaximumLength)
            {
                // The search runs back from index 200 for the last space. Text with its last such
                // space at 195 becomes 195 characters plus " ...". With no space after index 0,
                // the cut is at exactly 200.
                var cut = text.LastIndexOf(' ', MaximumLength);
                text = text.Substring(0, cut > 0 ? cut : MaximumLength) + " ...";
            }
            return text;
        }
    }
}
