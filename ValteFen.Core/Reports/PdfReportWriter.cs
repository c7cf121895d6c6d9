/*
 * Turns an InterventionReport into a PDF with MigraDoc and returns the file as bytes, with
 * PdfSharp doing the rendering. Render first makes sure a font resolver is installed, then sets up
 * the styles and a single A4 section. Each helper appends its block to that same section, so the
 * order of the calls in Render is the order on the page. Report text passes through Clean before
 * it is added. Fonts come from a nested resolver that reads files from the Windows fonts folder;
 * it is installed once, under a lock, into PdfSharp's global settings.
 */
using System.Globalization;
using ValteFen.Core.Diagnostics;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using MigraDocColor = MigraDoc.DocumentObjectModel.Color;
using MigraDocParagraphAlignment = MigraDoc.DocumentObjectModel.ParagraphAlignment;
using MigraDocPageFormat = MigraDoc.DocumentObjectModel.PageFormat;
using MigraDocVerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment;

namespace ValteFen.Core.Reports;

/// <summary>Génère le rapport client en PDF (mise en page soignée, en-tête aux couleurs de l'app).</summary>
public static class PdfReportWriter
{
    /// <summary>
    /// Read and written only inside FontLock, so after the first call EnsureFonts returns without
    /// touching the global resolver again.
    /// </summary>
    private static bool _fontsReady;

    /// <summary>
    /// All dates are formatted with this culture, so day and month names stay French whatever the
    /// machine's current culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Famille utilisée pour tout le document.</summary>
    private const string FontName = "Segoe UI";

    // Couleurs du document.
    private static readonly MigraDocColor Blue       = new(31, 111, 197);
    private static readonly MigraDocColor Green      = new(46, 139, 62);
    private static readonly MigraDocColor Orange     = new(200, 106, 0);
    private static readonly MigraDocColor Red        = new(196, 43, 28);
    private static readonly MigraDocColor Grey       = new(107, 107, 107);
    /// <summary>
    /// Shared by table borders (NewTable) and the underline of Heading1 titles.
    /// </summary>
    private static readonly MigraDocColor Line       = new(217, 222, 229);
    /// <summary>
    /// Shading for the heading rows of the Results and Activities tables.
    /// </summary>
    private static readonly MigraDocColor HeaderBackground = new(238, 244, 251);

    // ------------------------------------------------------------------ rendu ----

    /// <summary>Produit le fichier PDF du rapport.</summary>
    /// <param name="report">Le rapport à mettre en forme.</param>
    /// <param name="logoPng">Logo de l'application en PNG, ou null pour s'en passer.</param>
    public static byte[] Render(InterventionReport report, byte[]? logoPng)
    {
        // PdfSharp needs a resolver to find font files when RenderDocument lays out text, so this
        // must come before rendering.
        EnsureFonts();

        var document = new MigraDoc.DocumentObjectModel.Document();
        document.Info.Title = "Rapport d'intervention — " + report.ComputerName;
        document.Info.Author = "ValteFen";
        DefineStyles(document);

        var section = document.AddSection();
        // Cloning gives the section its own page setup, so the margins below change only this
        // section. A4 is 21 cm wide, and with 2 cm on each side that leaves 17 cm of text width.
        // The header table and every NewTable call in this class add up to that width, e.g. 5.4 +
        // 5.8 + 5.8 = 17.
        section.PageSetup = document.DefaultPageSetup.Clone();
        section.PageSetup.PageFormat = MigraDocPageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.6);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(2.0);
        section.PageSetup.RightMargin = Unit.FromCentimeter(2.0);

        // The footer repeats on every page wherever it is added; the calls that follow decide the
        // top-to-bottom order of the body.
        Footer(section);
        Header(section, report, logoPng);
        Results(section, report);
        Activities(section, report);
        Problems(section, report);
        Computer(section, report);
        Closing(section);

        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();

        using var stream = new MemoryStream();
        // closeStream: false leaves the MemoryStream open for ToArray; the using disposes it
        // afterwards.
        renderer.PdfDocument.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    private static void EnsureFonts()
    {
        // Only one thread at a time checks the flag, so two first renders cannot both run the
        // install. ??= keeps a resolver that something else has already set.
        using (FontLock.EnterScope())
        {
            if (_fontsReady) return;
            // Installe le résolveur des polices de Windows, sauf si un autre est déjà en place.
            GlobalFontSettings.FontResolver ??= new WindowsFontResolver();
            _fontsReady = true;
        }
    }

    private static readonly Lock FontLock = new();

    private static void DefineStyles(MigraDoc.DocumentObjectModel.Document document)
    {
        // Normal is the base style for every paragraph; Heading1 is applied by name in the section
        // helpers through AddParagraph(text, "Heading1").
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = FontName;
        normal.Font.Size = 9.5;

        var heading = document.Styles["Heading1"]!;
        heading.Font.Size = 13;
        heading.Font.Bold = true;
        heading.Font.Color = Blue;
        heading.ParagraphFormat.SpaceBefore = Unit.FromPoint(18);
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);
        // Keeps a section title from sitting alone at the bottom of a page, away from its content.
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.Borders.Bottom.Color = Line;
        heading.ParagraphFormat.Borders.Bottom.Width = Unit.FromPoint(0.75);
        heading.ParagraphFormat.Borders.DistanceFromBottom = Unit.FromPoint(3);
    }

    // ------------------------------------------------------------ en-tête / pied ----
    private static void Footer(Section section)
    {
        // The page and page-count fields are filled in at render time, which gives text such as
        // "Page 2 / 3".
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = MigraDocParagraphAlignment.Center;
        footer.Format.Font.Size = 7.5;
        footer.Format.Font.Color = Grey;
        footer.AddText("Rapport réalisé avec ValteFen · support.example · Page ");
        footer.AddPageField();
        footer.AddText(" / ");
        footer.AddNumPagesField();
    }

    private static void Header(Section section, InterventionReport report, byte[]? logoPng)
    {
        // Logo + titre dans un tableau sans bordures.
        var table = section.AddTable();
        // Two columns, 2.3 + 14.7 = 17 cm, which is the full text width. Hidden borders let the
        // logo and title read as a plain header.
        table.Borders.Visible = false;
        table.AddColumn(Unit.FromCentimeter(2.3));
        table.AddColumn(Unit.FromCentimeter(14.7));
        var row = table.AddRow();

        // A null or empty array skips the logo and leaves the left cell blank. The title then
        // stays in the second column.
        if (logoPng is { Length: > 0 })
        {
            // MigraDoc lit le PNG en mémoire via une adresse "base64:" — pas besoin de fichier temporaire.
            Image image = row.Cells[0].AddImage("base64:" + Convert.ToBase64String(logoPng));
            // 1.9 cm fits inside the 2.3 cm column. LockAspectRatio lets the height follow the
            // image's proportions.
            image.Width = Unit.FromCentimeter(1.9);
            image.LockAspectRatio = true;
        }

        var cell = row.Cells[1]!;
        cell.VerticalAlignment = MigraDocVerticalAlignment.Center;
        var title = cell.AddParagraph("Rapport d'intervention");
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = Blue;

        var line = cell.AddParagraph(Clean("PC « " + report.ComputerName + " » · " + report.GeneratedAt.ToString("dddd d MMMM yyyy 'à' HH:mm", Fr)));
        line.Format.Font.Color = Grey;
        line.Format.SpaceBefore = Unit.FromPoint(2);
    }

    // ------------------------------------------------------------ résultat global ----
    private static void Results(Section section, InterventionReport report)
    {
        section.AddParagraph("Résultat", "Heading1");

        // With no starting state, the table has two columns (label, current value) instead of
        // three, and Trend is not shown.
        if (report.Before is null)
            Note(section, "Aucun état de départ n'avait été enregistré : ce rapport présente l'état actuel du PC.");

        HealthSnapshot? before = report.Before;
        Table table = NewTable(section, before is null ? [6.0, 11.0] : [5.4, 5.8, 5.8]);
        Row head = table.AddRow();
        // HeadingFormat repeats this row at the top of each page if the table runs over a page
        // break. Cells[0] stays empty because it sits above the label column.
        head.HeadingFormat = true;
        head.Shading.Color = HeaderBackground;
        head.Format.Font.Bold = true;
        if (before is null)
        {
            head.Cells[1].AddParagraph(Clean("État actuel (" + report.After.Date.ToString("dd/MM/yyyy 'à' HH:mm", Fr) + ")"));
        }
        else
        {
            head.Cells[1].AddParagraph(Clean("Avant (" + before.Date.ToString("dd/MM/yyyy 'à' HH:mm", Fr) + ")"));
            head.Cells[2].AddParagraph(Clean("Après (" + report.After.Date.ToString("dd/MM/yyyy 'à' HH:mm", Fr) + ")"));
        }

        // One table row per ComparisonRow. In the two-column layout only After is printed and the
        // loop moves to the next row.
        foreach (ComparisonRow line in report.Comparison)
        {
            Row row = table.AddRow();
            row.Cells[0].AddParagraph(Clean(line.Label));
            if (before is null)
            {
                row.Cells[1].AddParagraph(Clean(line.After));
                continue;
            }

            // A missing Before value is shown as an em dash, so the cell is never blank.
            row.Cells[1].AddParagraph(Clean(line.Before ?? "—"));
            Paragraph after = row.Cells[2].AddParagraph(Clean(line.After));
            after.Format.Font.Bold = true;
            // Better is green and Worse is orange; any other trend, including no change, falls
            // back to black.
            after.Format.Font.Color = line.Trend switch
            {
                Trend.Better => Green,
                Trend.Worse => Orange,
                _ => MigraDoc.DocumentObjectModel.Colors.Black,
            };
        }

        // The space line appears only when something was freed. The positive check also means the
        // cast to ulong never receives a negative value.
        if (report.BytesFreed > 0)
        {
            Paragraph freed = section.AddParagraph();
            freed.Format.SpaceBefore = Unit.FromPoint(8);
            freed.AddText("Espace libéré par le nettoyage : ");
            freed.AddFormattedText(Clean(Core.SystemInfo.InventoryReport.Size((ulong)report.BytesFreed)), TextFormat.Bold).Color = Green;
        }

        if (report.Maintenance is { } maintenance)
        {
            Paragraph maintenanceLine = section.AddParagraph();
            // 3 pt when it follows the freed-space line and 8 pt when it opens the block, so the
            // two lines sit together.
            maintenanceLine.Format.SpaceBefore = Unit.FromPoint(report.BytesFreed > 0 ? 3 : 8);
            maintenanceLine.AddText("Entretien automatique : ");
            maintenanceLine.AddFormattedText(Clean(maintenance), TextFormat.Bold);
        }
    }

    // --------------------------------------------------------- démarche (journal) ----
    private static void Activities(Section section, InterventionReport report)
    {
        section.AddParagraph("Interventions réalisées", "Heading1");

        // With no activities there is a note and no table, and the heading still stays.
        if (report.Activities.Count == 0)
        {
            Note(section, "Aucune modification n'a été faite avec ValteFen depuis l'état de départ.");
            return;
        }

        Table table = NewTable(section, [2.7, 4.8, 9.5]);
        Row head = table.AddRow();
        head.HeadingFormat = true;
        head.Shading.Color = HeaderBackground;
        head.Format.Font.Bold = true;
        head.Cells[0].AddParagraph("Date");
        head.Cells[1].AddParagraph("Action");
        head.Cells[2].AddParagraph("Détail");

        foreach (ActivityEntry entry in report.Activities)
        {
            Row row = table.AddRow();
            Cell when = row.Cells[0];
            DateTimeOffset localized = entry.Date;
            // Entries are converted to the machine's local time before formatting, so the hours
            // match the clock of the PC producing the report.
            localized = localized.ToLocalTime();
            when.AddParagraph(localized.ToString("dd/MM 'à' HH:mm", Fr));
            row.Cells[1].AddParagraph(Clean(entry.Title)).Format.Font.Bold = true;
            string detail = entry.Detail ?? "";
            // A null Detail becomes empty. Longer text is cut to its first 400 characters plus an
            // ellipsis; a 1000-character detail prints as 401 characters.
            if (detail.Length > 400) detail = detail[..400] + "…";
            row.Cells[2].AddParagraph(Clean(detail)).Format.Font.Size = 8.5;
        }
    }

    // ------------------------------------------------ problèmes corrigés / restants ----
    private static void Problems(Section section, InterventionReport report)
    {
        // The "corrected" block is left out completely when the list is empty. The "remaining"
        // heading below is always written, with a title that depends on the count.
        if (report.Fixed.Count > 0)
        {
            section.AddParagraph("Problèmes corrigés", "Heading1");
            foreach (Finding finding in report.Fixed)
            {
                Paragraph line = section.AddParagraph();
                line.Format.SpaceAfter = Unit.FromPoint(3);
                line.AddFormattedText("•  ", TextFormat.Bold).Color = Green;
                line.AddText(Clean(finding.Title));
            }
        }

        section.AddParagraph(report.Remaining.Count == 0 ? "Points restants" : "Points restants et conseils", "Heading1");
        if (report.Remaining.Count == 0)
        {
            Note(section, "Aucun problème détecté : le PC est en bon état.");
            return;
        }

        // Severity picks the label and colour: Critical gives a red "Urgent", Warning gives an
        // orange "Important", and anything else gives a blue "Conseil".
        foreach (Finding finding in report.Remaining)
        {
            (string tag, MigraDocColor color) = finding.Severity switch
            {
                ValteFen.Core.Diagnostics.Severity.Critical => ("Urgent", Red),
                ValteFen.Core.Diagnostics.Severity.Warning => ("Important", Orange),
                _ => ("Conseil", Blue),
            };

            Paragraph title = section.AddParagraph();
            title.Format.SpaceBefore = Unit.FromPoint(4);
            // KeepWithNext is set only when a recommendation paragraph follows, so a title is not
            // separated from its advice across pages.
            title.Format.KeepWithNext = finding.Recommendation is not null;
            title.AddFormattedText(tag + "  ", TextFormat.Bold).Color = color;
            title.AddFormattedText(Clean(finding.Title), TextFormat.Bold);

            if (finding.Recommendation is { } recommendation)
            {
                Paragraph action = section.AddParagraph(Clean(recommendation));
                action.Format.LeftIndent = Unit.FromCentimeter(0.4);
                action.Format.Font.Size = 8.5;
                action.Format.Font.Color = Grey;
            }
        }
    }

    // ------------------------------------------------------ informations sur le PC ----
    private static void Computer(Section section, InterventionReport report)
    {
        // Each of the two blocks is written only when its list has items, heading included.
        if (report.Computer.Count > 0)
        {
            section.AddParagraph("Le PC", "Heading1");
            Table table = NewTable(section, [3.6, 13.4]);
            // NewTable turns borders on; switching them off here makes the PC details a borderless
            // label/value list.
            table.Borders.Visible = false;
            foreach (Core.SystemInfo.InfoItem item in report.Computer)
            {
                Row row = table.AddRow();
                row.Cells[0].AddParagraph(Clean(item.Label)).Format.Font.Color = Grey;
                row.Cells[1].AddParagraph(Clean(item.Value));
            }
        }

        if (report.Disks.Count > 0)
        {
            section.AddParagraph("Santé des disques", "Heading1");
            Table table = NewTable(section, [6.3, 2.5, 8.2]);
            // The first cell stacks the disk name in bold over a smaller grey description. The
            // verdict colour runs green, orange, red, and grey for any other value.
            foreach (DiskLine disk in report.Disks)
            {
                Row row = table.AddRow();
                row.Cells[0].AddParagraph(Clean(disk.Name)).Format.Font.Bold = true;
                Paragraph description = row.Cells[0].AddParagraph(Clean(disk.Description));
                description.Format.Font.Size = 8;
                description.Format.Font.Color = Grey;
                Paragraph verdict = row.Cells[1].AddParagraph(Clean(disk.VerdictLabel));
                verdict.Format.Font.Bold = true;
                verdict.Format.Font.Color = disk.Verdict switch
                {
                    DiskVerdict.Good => Green,
                    DiskVerdict.Watch => Orange,
                    DiskVerdict.Replace => Red,
                    _ => Grey,
                };
                row.Cells[2].AddParagraph(Clean(disk.Details)).Format.Font.Size = 8.5;
            }
        }
    }

    private static void Closing(Section section)
    {
        Paragraph note = section.AddParagraph("Toutes les modifications faites avec ValteFen sont réversibles : un point de restauration Windows est créé avant chaque série d'optimisations, chaque réglage peut être rétabli depuis l'application, et les fichiers supprimés à la main passent par la corbeille.");
        note.Format.SpaceBefore = Unit.FromPoint(20);
        note.Format.Font.Size = 8;
        note.Format.Font.Color = Grey;
    }

    // ------------------------------------------------------------ outils ----

    private static Table NewTable(Section section, double[] columnsCm)
    {
        Table table = section.AddTable();
        table.Borders.Color = Line;
        table.Borders.Width = Unit.FromPoint(0.5);
        table.LeftPadding = Unit.FromCentimeter(0.18);
        table.RightPadding = Unit.FromCentimeter(0.18);
        table.TopPadding = Unit.FromPoint(3.5);
        table.BottomPadding = Unit.FromPoint(3.5);
        // The rows are shifted 0.09 cm to the right, which is about half of the 0.1 cm taken off
        // the total column width below.
        table.Rows.LeftIndent = Unit.FromCentimeter(0.09);

        // Une marge de 0,1 cm est répartie entre les colonnes.
        double margin = 0.1 / columnsCm.Length;
        // Each column loses the same share of the 0.1 cm. For [6.0, 11.0] each loses 0.05 cm,
        // giving 5.95 and 10.95 cm for 16.9 cm in total.
        foreach (double cm in columnsCm)
            table.AddColumn(Unit.FromCentimeter(cm - margin));
        return table;
    }

    /// <summary>Ligne de texte grisée, utilisée pour les remarques ("aucun problème détecté", ...).</summary>
    private static void Note(Section section, string text)
    {
        // Italic grey text with 6 pt below it, used in place of a table or list when there is
        // nothing to show.
        Paragraph paragraph = section.AddParagraph(text);
        paragraph.Format.Font.Italic = true;
        paragraph.Format.Font.Color = Grey;
        paragraph.Format.SpaceAfter = Unit.FromPoint(6);
    }

    private static string Clean(string text)
        // Remplace l'espace fine insécable par une espace insécable ordinaire.
        => text.Replace('\u202F', '\u00A0');

    /// <summary>
    /// Les polices de Windows, données à PdfSharp : Segoe UI si elle est installée, sinon Arial.
    /// </summary>
    private sealed class WindowsFontResolver : IFontResolver, IFontResolverMarker
    {
        /// <summary>
        /// Resolved once per process; both methods look up font files in this folder.
        /// </summary>
        private static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        private readonly Dictionary<string, byte[]?> _cache = new();

        /// <summary>
        /// familyName is not used, so every request resolves to Segoe UI, or to Arial when the
        /// Segoe UI file for that style is missing. The face name returned is the file name, which
        /// GetFont later opens; bold plus italic, for example, gives "segoeuiz.ttf".
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string suffix = (isBold, isItalic) switch
            {
                (true, true) => "z",
                (true, false) => "b",
                (false, true) => "i",
                _ => "",
            };
            string file = "segoeui" + suffix + ".ttf";
            // The file check runs on every call and is not cached, unlike the font bytes.
            if (File.Exists(Path.Combine(FontsFolder, file)))
                return new FontResolverInfo(file);

            string fallback = (isBold, isItalic) switch
            {
                (true, true) => "arialbi.ttf",
                (true, false) => "arialbd.ttf",
                (false, true) => "ariali.ttf",
                _ => "arial.ttf",
            };
            return new FontResolverInfo(fallback);
        }

        public byte[]? GetFont(string faceName)
        {
            // The lock lets renders on several threads share the cache. A missing file is cached
            // as null, so later requests for it skip the disk.
            lock (_cache)
            {
                if (!_cache.TryGetValue(faceName, out byte[]? bytes))
                {
                    string path = Path.Combine(FontsFolder, faceName);
                    bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    _cache[faceName] = bytes;
                }
                return bytes;
            }
        }
    }
}
