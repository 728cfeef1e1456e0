/*
 * Adds interactive form fields to existing PDF bytes with PdfSharp and returns the re-saved bytes.
 * AddFields first makes sure the catalog has an AcroForm with default appearance and Helv/ZaDb
 * font resources. It then builds one merged field-and-widget dictionary per definition and links
 * it into both the page's /Annots and the form's /Fields. Check boxes get explicit on and off
 * appearance streams. Other fields rely on /NeedAppearances so viewers draw them. A shared name
 * set, seeded from existing top-level fields, keeps every new name unique.
 */
using System.Globalization;
using System.Text;
using ObneVia.Core.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace ObneVia.Core.Services;

public sealed record FieldDefinition(FieldKind Kind, string Name, int PageIndex, PdfRect Rect)
{
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    public string Value { get; init; } = string.Empty;
    public double FontSize { get; init; }
    public bool Required { get; init; }
    public string Tooltip { get; init; } = string.Empty;
}

public static class FormDesignService
{
    public static byte[] AddFields(byte[] pdf, IReadOnlyList<FieldDefinition> fields)
    {
        // With nothing to add, the input array itself is returned without being re-saved.
        if (fields.Count == 0) return pdf;
        using var document = PdfSharpIO.OpenForEdit(pdf);
        var acroForm = EnsureForm(document);
        // An existing /Fields array is reused. Otherwise a new one is created and attached on the
        // next line.
        var allFields = acroForm.Elements.GetArray("/Fields") ?? new PdfArray(document);
        if (acroForm.Elements.GetArray("/Fields") is null) acroForm.Elements["/Fields"] = allFields;
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Only direct entries with a non-empty /T seed the set, so new names avoid clashing with
        // them.
        for (int i = 0; i < allFields.Elements.Count; i++) if (allFields.Elements.GetDictionary(i)?.Elements.GetString("/T") is { Length: > 0 } name) names.Add(name);

        foreach (var field in fields)
        {
            // One bad page index aborts the whole call before saving, so no fields are added.
            // Index 5 in a five-page document reports "Page 6 does not exist."
            if (field.PageIndex < 0 || field.PageIndex >= document.PageCount) throw new ArgumentOutOfRangeException(nameof(fields), $"Page {field.PageIndex + 1} does not exist.");
            var page = document.Pages[field.PageIndex];
            var rect = field.Rect.Normalize();
            // A blank name falls back to the kind's name, for example "CheckBox". It then passes
            // through UniqueName.
            var name = UniqueName(string.IsNullOrWhiteSpace(field.Name) ? field.Kind.ToString() : field.Name.Trim(), names);
            var widget = new PdfDictionary(document);
            // Registering the widget as an indirect object gives it the Reference that /Annots and
            // /Fields link to.
            document.Internals.AddObject(widget);
            widget.Elements.SetName("/Type", "/Annot");
            widget.Elements.SetName("/Subtype", "/Widget");
            // PDF rectangles are ordered left, bottom, right, top.
            widget.Elements["/Rect"] = Numbers(document, rect.Left, rect.Bottom, rect.Right, rect.Top);
            widget.Elements.SetInteger("/F", Native.FPDF_ANNOT_FLAG_PRINT);
            widget.Elements["/P"] = page.Reference!;
            widget.Elements.SetString("/T", name);
            if (!string.IsNullOrEmpty(field.Tooltip)) widget.Elements.SetString("/TU", field.Tooltip);
            var border = new PdfDictionary(document);
            border.Elements.SetInteger("/W", 1);
            border.Elements.SetName("/S", "/S");
            widget.Elements["/BS"] = border;
            var appearanceCharacteristics = new PdfDictionary(document);
            appearanceCharacteristics.Elements["/BC"] = Numbers(document, .45, .52, .65);
            appearanceCharacteristics.Elements["/BG"] = Numbers(document, 1, 1, 1);
            widget.Elements["/MK"] = appearanceCharacteristics;
            int flags = field.Required ? Native.FPDF_FORMFLAG_REQUIRED : 0;
            // Font size uses invariant culture with at most two decimals, so 10.5 gives "/Helv
            // 10.5 Tf 0 g" in any locale.
            string appearance = $"/Helv {field.FontSize.ToString("0.##", CultureInfo.InvariantCulture)} Tf 0 g";

            switch (field.Kind)
            {
                case FieldKind.Text:
                case FieldKind.MultilineText:
                    widget.Elements.SetName("/FT", "/Tx");
                    widget.Elements.SetString("/DA", appearance);
                    if (field.Value.Length > 0) widget.Elements.SetString("/V", field.Value);
                    // This flag bit is set only for the multiline kind, which otherwise shares
                    // everything with Text.
                    if (field.Kind == FieldKind.MultilineText) flags |= 1 << 12;
                    break;
                case FieldKind.CheckBox:
                    widget.Elements.SetName("/FT", "/Btn");
                    widget.Elements.SetString("/DA", "/ZaDb 0 Tf 0 g");
                    appearanceCharacteristics.Elements.SetString("/CA", "4");
                    // The appearance must be built before /AS is set below, because /AS names one
                    // of the /Yes and /Off states it creates.
                    AddCheckBoxAppearance(document, widget, acroForm, rect);
                    // "Yes", "ON", "true" and "1" check the box. Any other value, including empty,
                    // leaves it /Off. /V and /AS are set together so the value and the drawn state
                    // agree.
                    string state = IsTruthy(field.Value) ? "/Yes" : "/Off";
                    widget.Elements.SetName("/V", state);
                    widget.Elements.SetName("/AS", state);
                    break;
                case FieldKind.Dropdown:
                case FieldKind.ListBox:
                    widget.Elements.SetName("/FT", "/Ch");
                    widget.Elements.SetString("/DA", appearance);
                    var options = new PdfArray(document);
                    foreach (var option in field.Options) options.Elements.Add(new PdfString(option));
                    widget.Elements["/Opt"] = options;
                    if (field.Value.Length > 0) widget.Elements.SetString("/V", field.Value);
                    // This bit separates a dropdown from a list box, since both are /Ch fields.
                    if (field.Kind == FieldKind.Dropdown) flags |= 1 << 17;
                    break;
                case FieldKind.Signature:
                    widget.Elements.SetName("/FT", "/Sig");
                    break;
            }

            // /Ff is omitted when no flag applies.
            if (flags != 0) widget.Elements.SetInteger("/Ff", flags);
            var annotations = page.Elements.GetArray("/Annots");
            if (annotations is null) { annotations = new PdfArray(document); page.Elements["/Annots"] = annotations; }
            annotations.Elements.Add(widget.Reference!);
            allFields.Elements.Add(widget.Reference!);
        }
        // Viewers are told to build appearances for fields without /AP, which here is every kind
        // except check boxes.
        acroForm.Elements.SetBoolean("/NeedAppearances", true);
        return PdfSharpIO.Save(document);
    }

    /// <summary>
    /// Each piece is added only if missing, so an existing form keeps its own /DA, resources and
    /// fonts, and repeated calls do not duplicate them.
    /// </summary>
    private static PdfDictionary EnsureForm(PdfDocument document)
    {
        var catalog = document.Internals.Catalog;
        var form = catalog.Elements.GetDictionary("/AcroForm");
        if (form is null)
        {
            form = new PdfDictionary(document);
            document.Internals.AddObject(form);
            catalog.Elements["/AcroForm"] = form.Reference!;
        }
        if (!form.Elements.ContainsKey("/DA")) form.Elements.SetString("/DA", "/Helv 0 Tf 0 g");
        var resources = form.Elements.GetDictionary("/DR");
        if (resources is null) { resources = new PdfDictionary(document); form.Elements["/DR"] = resources; }
        var fonts = resources.Elements.GetDictionary("/Font");
        if (fonts is null) { fonts = new PdfDictionary(document); resources.Elements["/Font"] = fonts; }
        if (!fonts.Elements.ContainsKey("/Helv")) fonts.Elements["/Helv"] = StandardFont(document, "/Helvetica", "/WinAnsiEncoding");
        if (!fonts.Elements.ContainsKey("/ZaDb")) fonts.Elements["/ZaDb"] = StandardFont(document, "/ZapfDingbats", null);
        return form;
    }

    /// <summary>
    /// Uses a standard Type1 font without embedding. ZapfDingbats gets no /Encoding because it uses
    /// its built-in one.
    /// </summary>
    private static PdfDictionary StandardFont(PdfDocument document, string baseFont, string? encoding)
    {
        var font = new PdfDictionary(document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", baseFont);
        if (encoding is not null) font.Elements.SetName("/Encoding", encoding);
        document.Internals.AddObject(font);
        return font;
    }

    private static void AddCheckBoxAppearance(PdfDocument document, PdfDictionary widget, PdfDictionary form, PdfRect rect)
    {
        // For a 20×14 box, size is 11.2, x = (20 − 9.48)/2 = 5.26 and y = (14 − 7.84)/2 = 3.08,
        // which centres the glyph.
        double width = rect.Width, height = rect.Height, size = Math.Min(width, height) * .8;
        double x = (width - size * .846) / 2, y = (height - size * .7) / 2;
        // A white fill, then a one-point outline inset half a point so the stroke stays inside the
        // BBox. The outline uses the same colour as /MK /BC.
        string borders = string.Create(CultureInfo.InvariantCulture, $"1 g 0 0 {width:0.##} {height:0.##} re f 0.45 0.52 0.65 RG 1 w 0.5 0.5 {width - 1:0.##} {height - 1:0.##} re S ");
        // The lookup succeeds because EnsureForm already added /ZaDb to /DR.
        var zapf = form.Elements.GetDictionary("/DR")?.Elements.GetDictionary("/Font")?.Elements.GetDictionary("/ZaDb");
        var yes = AppearanceStream(document, width, height, borders + string.Create(CultureInfo.InvariantCulture, $"BT 0 g /ZaDb {size:0.##} Tf {x:0.##} {y:0.##} Td (4) Tj ET"), zapf);
        var off = AppearanceStream(document, width, height, borders, null);
        var normal = new PdfDictionary(document);
        normal.Elements["/Yes"] = yes.Reference!;
        normal.Elements["/Off"] = off.Reference!;
        var widgetAppearance = new PdfDictionary(document);
        widgetAppearance.Elements["/N"] = normal;
        widget.Elements["/AP"] = widgetAppearance;
    }

    private static PdfDictionary AppearanceStream(PdfDocument document, double width, double height, string content, PdfDictionary? zapfDingbats)
    {
        var stream = new PdfDictionary(document);
        stream.Elements.SetName("/Type", "/XObject");
        stream.Elements.SetName("/Subtype", "/Form");
        stream.Elements["/BBox"] = Numbers(document, 0, 0, width, height);
        if (zapfDingbats is not null)
        {
            var fonts = new PdfDictionary(document);
            // StandardFont registers fonts as indirect objects, so a reference is normally used.
            // The direct dictionary is a fallback.
            fonts.Elements["/ZaDb"] = zapfDingbats.Reference ?? (PdfItem)zapfDingbats;
            var resources = new PdfDictionary(document);
            resources.Elements["/Font"] = fonts;
            stream.Elements["/Resources"] = resources;
        }
        // ASCII is enough because the content is built only from operators and invariant-formatted
        // numbers.
        stream.CreateStream(Encoding.ASCII.GetBytes(content));
        document.Internals.AddObject(stream);
        return stream;
    }

    /// <summary>
    /// Values are rounded to three decimals, so 0.4567 is written as 0.457.
    /// </summary>
    private static PdfArray Numbers(PdfDocument document, params double[] values) => new(document, values.Select(v => (PdfItem)new PdfReal(Math.Round(v, 3))).ToArray());
    private static string UniqueName(string name, HashSet<string> names)
    {
        // Dots are replaced because PDF uses them to separate parts of hierarchical field names.
        name = name.Replace('.', '_');
        if (names.Add(name)) return name;
        // Suffixes start at 2, so a second "Name" becomes "Name_2" and a third "Name_3". Names
        // added in this same call also count as taken.
        for (int i = 2; ; i++) if (names.Add($"{name}_{i}")) return $"{name}_{i}";
    }
    private static bool IsTruthy(string value) => value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase) || value == "1";
}
