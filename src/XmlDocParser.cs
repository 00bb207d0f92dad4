using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace EvraNix.CSharp.Services;

/// <summary>
/// Reads the &lt;member&gt; element that Roslyn's GetDocumentationCommentXml returns into plain
/// text parts for the index.
/// </summary>
public static class XmlDocParser
{
    private static readonly Regex WhiteSpaceRun = new(@"\s+", RegexOptions.Compiled);

    public record ParamDoc(string Name, string Text);

    public record XmlDoc(string? Summary, List<ParamDoc>? Parameters, string? Returns, string? Remarks, string? Example);

    /// <summary>Returns null for missing, empty or malformed XML, and for a member with no docs.</summary>
    public static XmlDoc? Parse(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        XElement root;
        try
        {
            root = XElement.Parse(xml);
        }
        catch (XmlException)
        {
            return null;
        }

        var parameters = root.Elements("param")
            .Select(p => new ParamDoc((string?)p.Attribute("name") ?? "", RenderText(p) ?? ""))
            .ToList();

        var doc = new XmlDoc(
            RenderText(root.Element("summary")),
            parameters.Count > 0 ? parameters : null,
            RenderText(root.Element("returns")),
            RenderText(root.Element("remarks")),
            RenderText(root.Element("example")));

        return doc == new XmlDoc(null, null, null, null, null) ? null : doc;
    }

    /// <summary>One "name: text" line per parameter, or null when there are none.</summary>
    public static string? FormatParameters(List<ParamDoc>? parameters)
    {
        if (parameters == null || parameters.Count == 0)
            return null;
        return string.Join("\n", parameters.Select(p => $"{p.Name}: {p.Text}"));
    }

    private static string? RenderText(XElement? element)
    {
        if (element == null)
            return null;
        var text = WhiteSpaceRun.Replace(string.Concat(element.Nodes().Select(RenderNode)), " ").Trim();
        return text.Length > 0 ? text : null;
    }

    private static string RenderNode(XNode node)
    {
        if (node is XText text)
            return text.Value;
        if (node is not XElement element)
            return "";

        switch (element.Name.LocalName)
        {
            case "see":
            case "seealso":
                // A reference reads as what it points to; "T:System.String" reads "System.String".
                var target = (string?)element.Attribute("cref") ?? (string?)element.Attribute("langword");
                if (target == null)
                    break;
                return target.Length > 2 && target[1] == ':' ? target[2..] : target;
            case "paramref":
            case "typeparamref":
                return (string?)element.Attribute("name") ?? "";
        }

        // <c>, <para>, <code> and the rest read as their text.
        return string.Concat(element.Nodes().Select(RenderNode));
    }
}
