// STAND-IN for the NuGet package DocxTemplater (Amberg), which no registry here serves. Only what the
// Selletor DocumentGeneratorService calls: ProcessSettings (Culture, BindingErrorHandling.SkipBindingAndRemoveContent,
// IgnoreLineBreaksAroundTags), DocxTemplate(stream, settings), BindModel(prefix, model), Process(), Dispose().
// It fills DOCX templates in the body, headers and footers, also where Word split a tag across runs:
//   {{m.key}}                      a model value (keys and property names case-insensitive, Cyrillic too);
//   {{#m.Services}} … {{/m.Services}}  placed in a table row (or from one row to a later one): those rows are
//                                  repeated for each item of the list; {{.Name}} is an item's field, {{.}} the item.
// Unknown keys become empty text (SkipBindingAndRemoveContent). Block tags live only in table rows, which are replaced whole,
// so no line breaks are left around them (IgnoreLineBreaksAroundTags has nothing more to remove).
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DocxTemplater;

/// <summary>What to do with a tag whose value is not in the model.</summary>
public enum BindingErrorHandling
{
    /// <summary>The tag becomes empty text.</summary>
    SkipBindingAndRemoveContent
}

public class ProcessSettings
{
    public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
    public BindingErrorHandling BindingErrorHandling { get; set; } = BindingErrorHandling.SkipBindingAndRemoveContent;
    public bool IgnoreLineBreaksAroundTags { get; set; }
}

public sealed class DocxTemplate : IDisposable
{
    private static readonly Regex Tag = new(@"\{\{\s*([#/]?)\s*([^{}]*?)\s*\}\}", RegexOptions.Compiled);
    private readonly MemoryStream _docx = new();
    private readonly ProcessSettings _settings;
    private readonly Dictionary<string, object?> _models = new(StringComparer.OrdinalIgnoreCase);

    public DocxTemplate(Stream docx, ProcessSettings settings)
    {
        docx.CopyTo(_docx);
        _settings = settings;
    }

    public void BindModel(string prefix, object model) => _models[prefix] = model;

    /// <summary>Fills the template; returns the new DOCX (position 0).</summary>
    public Stream Process()
    {
        var result = new MemoryStream();
        _docx.Position = 0;
        _docx.CopyTo(result);
        using (var doc = WordprocessingDocument.Open(result, true))
        {
            var main = doc.MainDocumentPart!;
            var roots = new List<OpenXmlPartRootElement> { main.Document };
            roots.AddRange(main.HeaderParts.Select(h => (OpenXmlPartRootElement)h.Header));
            roots.AddRange(main.FooterParts.Select(f => (OpenXmlPartRootElement)f.Footer));
            foreach (var root in roots.Where(r => r != null))
            {
                ExpandRowLoops(root);
                foreach (var p in root.Descendants<Paragraph>().ToList()) Fill(p, null);
                root.Save();
            }
        }
        result.Position = 0;
        return result;
    }

    /// <summary>Repeats the rows from {{#list}} to {{/list}} for every item of the list.</summary>
    private void ExpandRowLoops(OpenXmlElement root)
    {
        TableRow? start;
        while ((start = root.Descendants<TableRow>().FirstOrDefault(r => Tag.Matches(r.InnerText).Any(m => m.Groups[1].Value == "#"))) != null)
        {
            var path = Tag.Matches(start.InnerText).First(m => m.Groups[1].Value == "#").Groups[2].Value;
            var rows = new List<TableRow> { start };
            for (var r = start; r != null && !Tag.Matches(r.InnerText).Any(m => m.Groups[1].Value == "/"); )
                rows.Add(r = r.NextSibling<TableRow>()!);
            rows.RemoveAll(r => r == null);

            var items = Resolve(path, null) is IEnumerable list and not string ? list.Cast<object?>().ToList() : new List<object?>();
            foreach (var item in items)
                foreach (var row in rows)
                {
                    var copy = (TableRow)row.CloneNode(true);
                    foreach (var p in copy.Descendants<Paragraph>().ToList()) Fill(p, item);
                    start.InsertBeforeSelf(copy);
                }
            foreach (var row in rows) row.Remove();
        }
    }

    /// <summary>Replaces the tags of a paragraph; a tag's value goes into the text node where the tag starts.</summary>
    private void Fill(Paragraph p, object? item)
    {
        var texts = p.Descendants<Text>().Where(t => t.Ancestors<Paragraph>().First() == p).ToList();
        var whole = string.Concat(texts.Select(t => t.Text));
        var matches = Tag.Matches(whole);
        for (var i = matches.Count - 1; i >= 0; i--)
        {
            var m = matches[i];
            var value = m.Groups[1].Value.Length > 0 ? "" : Format(Resolve(m.Groups[2].Value, item));
            int offset = 0, end = m.Index + m.Length;
            var first = true;
            foreach (var t in texts)
            {
                int from = Math.Max(m.Index - offset, 0), to = Math.Min(end - offset, t.Text.Length);
                offset += t.Text.Length;
                if (from >= to) { if (offset > end) break; continue; }
                t.Text = t.Text[..from] + (first ? value : "") + t.Text[to..];
                t.Space = SpaceProcessingModeValues.Preserve;
                first = false;
            }
        }
    }

    /// <summary>m.key.field from the bound models; .field or . from the current list item.</summary>
    private object? Resolve(string path, object? item)
    {
        if (path == ".") return item;
        var parts = path.Split('.');
        object? value;
        if (parts[0].Length == 0) value = item;
        else if (!_models.TryGetValue(parts[0], out value)) return null;
        foreach (var name in parts.Skip(1))
        {
            value = value switch
            {
                null => null,
                IDictionary<string, object> d => d.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value,
                _ => value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(value)
            };
        }
        return value;
    }

    private string Format(object? value) => value switch
    {
        null => "",
        IFormattable f => f.ToString(null, _settings.Culture),
        _ => value.ToString() ?? ""
    };

    public void Dispose() => _docx.Dispose();
}
