// Stand-in for the DevExpress printing system (DevExpress.XtraPrinting, DevExpress.XtraPrintingLinks).
// Ссылки (Link) дают простой текст; документ - страницы A4 из строк этого текста.
// PDF - через PDFsharp со шрифтами DejaVu, XLS - через NPOI (каждая ссылка на своём листе),
// RTF пишется напрямую, печать - через предварительный просмотр Windows Forms.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace DevExpress.XtraPrinting
{
    public class PrintingSystem
    {
        const float Margin = 40f;

        static PrintingSystem()
        {
            GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        // Страницы документа: ссылка (её шрифт) и строки страницы
        internal List<KeyValuePair<Link, List<string>>> Pages = new List<KeyValuePair<Link, List<string>>>();
        internal List<Link> Links = new List<Link>();
        // Размер страницы в пунктах: всегда A4 (другого формата редактор не задаёт), PaperKind не читается
        internal SizeF PageSize;

        // Раскладывает ссылки по страницам; каждая ссылка начинается с новой страницы
        internal void CreateDocument(List<Link> links, bool landscape)
        {
            Links = links;
            PageSize = landscape ? new SizeF(842f, 595f) : new SizeF(595f, 842f);
            Pages.Clear();
            foreach (Link link in links)
            {
                float lineHeight = link.FontSize * 1.2f;
                int perPage = (int)((PageSize.Height - 2 * Margin) / lineHeight);
                int perLine = (int)((PageSize.Width - 2 * Margin) / (link.FontSize * 0.61f));
                List<string> lines = new List<string>();
                foreach (string line in link.Lines)
                {
                    string rest = line;
                    // Длинная строка переносится по последнему пробелу, а без пробела - по ширине
                    do
                    {
                        int cut = Math.Min(perLine, rest.Length);
                        if (cut < rest.Length && rest.LastIndexOf(' ', cut) > 0) cut = rest.LastIndexOf(' ', cut) + 1;
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut);
                    }
                    while (rest.Length > 0);
                }
                for (int i = 0; i < lines.Count; i += perPage)
                {
                    Pages.Add(new KeyValuePair<Link, List<string>>(link, lines.Skip(i).Take(perPage).ToList()));
                }
            }
        }

        /// <summary>
        /// The stub writes only the plain text lines that CreateDocument built, in black, one every
        /// FontSize × 1.2 points from a fixed margin, whereas the DevExpress export renders the
        /// document's own layout. If CreateDocument was never called, Pages is empty and PdfSharp
        /// refuses to save a document with no pages.
        /// </summary>
        public void ExportToPdf(string path)
        {
            using (PdfDocument document = new PdfDocument())
            {
                foreach (KeyValuePair<Link, List<string>> page in Pages)
                {
                    PdfPage pdfPage = document.AddPage();
                    pdfPage.Width = XUnit.FromPoint(PageSize.Width);
                    pdfPage.Height = XUnit.FromPoint(PageSize.Height);
                    using (XGraphics gfx = XGraphics.FromPdfPage(pdfPage))
                    {
                        XFont font = new XFont(page.Key.FontName, page.Key.FontSize);
                        for (int i = 0; i < page.Value.Count; i++)
                        {
                            gfx.DrawString(page.Value[i], font, XBrushes.Black, Margin, Margin + i * page.Key.FontSize * 1.2f, XStringFormats.TopLeft);
                        }
                    }
                }
                document.Save(path);
            }
        }

        /// <summary>
        /// Unlike DevExpress, the whole RTF declares only the font of the first page, though the
        /// size still changes per page. The text comes out as plain paragraphs with no tables or
        /// styles.
        /// </summary>
        public void ExportToRtf(string path)
        {
            StringBuilder rtf = new StringBuilder();
            rtf.AppendFormat("{{\\rtf1\\ansi\\ansicpg1251\\deff0{{\\fonttbl{{\\f0\\fmodern\\fcharset204 {0};}}}}", Pages.Count > 0 ? Pages[0].Key.FontName : "Courier New");
            rtf.AppendFormat("\\paperw{0}\\paperh{1}\\margl800\\margr800\\margt800\\margb800{2}\n",
                (int)(PageSize.Width * 20), (int)(PageSize.Height * 20), PageSize.Width > PageSize.Height ? "\\landscape" : "");
            for (int p = 0; p < Pages.Count; p++)
            {
                if (p > 0) rtf.Append("\\page\n");
                rtf.AppendFormat("\\f0\\fs{0} ", (int)(Pages[p].Key.FontSize * 2));
                foreach (string line in Pages[p].Value)
                {
                    foreach (char c in line)
                    {
                        if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                        else if (c > 127) rtf.AppendFormat("\\u{0}?", (short)c);
                        else rtf.Append(c);
                    }
                    rtf.Append("\\par\n");
                }
            }
            rtf.Append("}");
            File.WriteAllText(path, rtf.ToString(), Encoding.ASCII);
        }

        // Каждая ссылка - свой лист, строка текста - строка листа, ячейки разделены табуляцией
        public void ExportToXls(string path)
        {
            HSSFWorkbook workbook = new HSSFWorkbook();
            foreach (Link link in Links)
            {
                ISheet sheet = workbook.CreateSheet(String.Format("Лист{0}", workbook.NumberOfSheets + 1));
                for (int i = 0; i < link.Lines.Length; i++)
                {
                    IRow row = sheet.CreateRow(i);
                    string[] cells = link.Lines[i].Split('\t');
                    for (int j = 0; j < cells.Length; j++) row.CreateCell(j).SetCellValue(cells[j]);
                }
            }
            using (FileStream stream = File.Create(path))
            {
                workbook.Write(stream);
            }
        }

        // Предварительный просмотр тех же страниц; печать - из окна просмотра
        internal void ShowPreviewDialog()
        {
            int index = 0;
            PrintDocument document = new PrintDocument();
            document.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);
            document.DefaultPageSettings.Landscape = PageSize.Width > PageSize.Height;
            document.BeginPrint += (s, e) => index = 0;
            document.PrintPage += (s, e) =>
            {
                e.Graphics.PageUnit = GraphicsUnit.Point;
                KeyValuePair<Link, List<string>> page = Pages[index++];
                using (Font font = new Font(page.Key.FontName, page.Key.FontSize, GraphicsUnit.Point))
                {
                    for (int i = 0; i < page.Value.Count; i++)
                    {
                        e.Graphics.DrawString(page.Value[i], font, Brushes.Black, Margin, Margin + i * page.Key.FontSize * 1.2f);
                    }
                }
                e.HasMorePages = index < Pages.Count;
            };
            using (PrintPreviewDialog dialog = new PrintPreviewDialog { Document = document, Width = 900, Height = 800 })
            {
                // Кнопка печати (первая) окна просмотра в Mono ничего не печатает: документ печатается здесь,
                // на принтер по умолчанию, а не в просмотр, куда его направило окно
                foreach (ToolBar bar in dialog.Controls.OfType<ToolBar>())
                {
                    bar.ButtonClick += (s, e) =>
                    {
                        if (e.Button != bar.Buttons[0]) return;
                        document.PrintController = new StandardPrintController();
                        document.Print();
                    };
                }
                dialog.ShowDialog();
            }
        }
    }

    public abstract class Link
    {
        protected Link(string text, string fontName, float size)
        {
            Lines = text.Replace("\r", "").Split('\n');
            FontName = fontName;
            FontSize = size;
        }

        internal string[] Lines { get; private set; }
        internal string FontName { get; private set; }
        internal float FontSize { get; private set; }
    }

    // Шрифты DejaVu из пакета fonts-dejavu-core: моноширинный для Courier New, иначе DejaVu Sans
    class DejaVuFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(familyName.StartsWith("Courier") ? "DejaVuSansMono" : "DejaVuSans");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine("/usr/share/fonts/truetype/dejavu", faceName + ".ttf"));
        }
    }
}

namespace DevExpress.XtraPrintingLinks
{
    using DevExpress.XtraPrinting;

    public class CompositeLink
    {
        readonly PrintingSystem ps;

        public CompositeLink(PrintingSystem ps)
        {
            this.ps = ps;
            Links = new List<Link>();
        }

        public bool Landscape { get; set; }
        public PaperKind PaperKind { get; set; }
        public List<Link> Links { get; private set; }

        public void CreateDocument()
        {
            ps.CreateDocument(Links, Landscape);
        }

        public void ShowPreviewDialog()
        {
            ps.ShowPreviewDialog();
        }
    }
}
