/*
 * Helpers that write minimal DOCX-readable, XLSX, PPTX and PNG files with the Open XML SDK and
 * ImageSharp, and read back a DOCX body's text, so tests can build templates and drafts on disk.
 * The writers return the path they were given, so a call can sit inside another call's arguments.
 * Each file is complete once its `using` document is disposed at the end of the method.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace BribeTo.Tests;

/// <summary>Small office files the tests write as templates and drafts.</summary>
internal static class OfficeFiles
{
    /// <summary>The text of a DOCX body.</summary>
    public static string DocxText(string path)
    {
        // Opened read-only.
        using var doc = WordprocessingDocument.Open(path, false);
        // InnerText joins all text nodes with no separators, so text from two consecutive
        // paragraphs comes back run together.
        return doc.MainDocumentPart!.Document!.Body!.InnerText;
    }

    /// <summary>
    /// Writes a blank image of the given size as PNG bytes whatever the file's extension, so a
    /// "foto.jpg" also gets PNG content.
    /// </summary>
    public static string Png(string path, int width = 40, int height = 30)
    {
        using var image = new Image<Rgba32>(width, height);
        image.SaveAsPng(path);
        return path;
    }

    /// <summary>One sheet; each row numbered from 1, cells from column A.</summary>
    public static string Xlsx(string path, params string[][] rows)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new S.Workbook();
        var ws = wb.AddNewPart<WorksheetPart>();
        var data = new S.SheetData();
        for (var r = 0; r < rows.Length; r++)
        {
            // Rows are 1-based in the sheet, so rows[0] becomes row 1.
            var row = new S.Row { RowIndex = (uint)(r + 1) };
            // Column letters come from 'A' + c, so the third cell of the first row (c = 2, r = 0)
            // gets reference "C1". Every cell holds an inline string, not a shared-string index.
            for (var c = 0; c < rows[r].Length; c++)
                row.Append(new S.Cell
                {
                    CellReference = $"{(char)('A' + c)}{r + 1}", DataType = S.CellValues.InlineString,
                    InlineString = new S.InlineString(new S.Text(rows[r][c])),
                });
            data.Append(row);
        }
        ws.Worksheet = new S.Worksheet(data);
        // The Sheets element links the workbook to the worksheet part through the relationship id
        // returned by GetIdOfPart.
        wb.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Plan1" }));
        return path;
    }

    /// <summary>One slide per entry, each line of it a text shape.</summary>
    public static string Pptx(string path, params string[][] slides)
    {
        using var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        pres.Presentation = new P.Presentation(new P.SlideIdList());
        // Presentation slide ids start at 256, the lowest value the format allows, and rise by one
        // per slide.
        uint id = 256;
        foreach (var texts in slides)
        {
            var part = pres.AddNewPart<SlidePart>();
            // Every shape tree needs its own group properties; that group takes drawing id 1.
            var tree = new P.ShapeTree(new P.NonVisualGroupShapeProperties(
                new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties());
            // Text shape ids restart at 2 on each slide, after the tree's id 1, so each slide has
            // distinct ids.
            uint shapeId = 2;
            foreach (var text in texts)
                tree.Append(new P.Shape(
                    new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = shapeId++, Name = "t" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(),
                    new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text))))));
            part.Slide = new P.Slide(new P.CommonSlideData(tree));
            // Each slide is listed in order, so the entry order of slides is the slide order.
            pres.Presentation.SlideIdList!.Append(new P.SlideId { Id = id++, RelationshipId = pres.GetIdOfPart(part) });
        }
        return path;
    }
}
