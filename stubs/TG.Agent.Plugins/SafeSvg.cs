// Stand-in for the TG.Agent platform's plug-in SDK (namespace TG.Agent.Common.Imaging), which no registry serves.
using System.Xml;
using System.Xml.Linq;

namespace TG.Agent.Common.Imaging;

/// <summary>Checks that an SVG holds no active content.</summary>
public static class SafeSvg
{
    /// <summary>Answers the SVG when it is safe to store; else ArgumentException.</summary>
    public static string Validate(string svg)
    {
        XElement? root;
        try { root = XDocument.Load(XmlReader.Create(new StringReader(svg), new() { DtdProcessing = DtdProcessing.Prohibit })).Root; }
        catch (XmlException) { throw new ArgumentException("SVG 不是有效的 XML。"); }
        if (root?.Name.LocalName != "svg" || root.DescendantsAndSelf().Any(element => element.Name.LocalName is "script" or "foreignObject"
            || element.Attributes().Any(attribute => attribute.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                || attribute.Name.LocalName == "href" && !attribute.Value.StartsWith('#'))))
            throw new ArgumentException("SVG 含有脚本、外部引用或不允许的内容。");
        return svg;
    }
}
