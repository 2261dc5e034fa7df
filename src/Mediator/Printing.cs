/*
 * Prints and exports the open report through the DevExpress printing system. ReportLink turns the
 * whole model into one monospaced text by walking the report depth-first with AppendControl; Print
 * previews it and Export saves it as PDF, RTF or Excel. ExportXtddToExcel writes only the grids,
 * one text link each. GridCells gives both paths a header line and one line per undeleted Data
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using torbetra.Common.ControlModel;

namespace torbetra.Common.Mediator
{
    public enum ExportEnum
    {
        Pdf,
        Rtf,
        Excel
    }

    public class Printing
    {
        readonly EditorMediator mediator;

        public Printing(EditorMediator mediator)
        {
            this.mediator = mediator;
        }

        public void Export(ExportEnum type, string ext)
        {
            string file = AskFileName(ext);
            // A cancelled dialog ends the export without creating anything.
            if (file == null) return;
            PrintingSystem ps = new PrintingSystem();
            ReportLink(ps);
            // Any type other than Pdf and Rtf goes to XLS, whatever ext was passed.
            if (type == ExportEnum.Pdf) ps.ExportToPdf(file);
            else if (type == ExportEnum.Rtf) ps.ExportToRtf(file);
            else ps.ExportToXls(file);
        }

        public void Print()
        {
            ReportLink(new PrintingSystem()).ShowPreviewDialog();
        }

        // Таблицы отчёта в Excel: каждая таблица на своём листе
        public void ExportXtddToExcel()
        {
            string file = AskFileName("xls");
            if (file == null) return;
            PrintingSystem ps = new PrintingSystem();
            GridsLink(ps);
            ps.ExportToXls(file);
        }

        string AskFileName(string ext)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Экспорт отчёта";
                // E.g. ext "pdf" gives the filter "Файлы PDF (*.pdf)|*.pdf".
                dialog.Filter = String.Format("Файлы {0} (*.{1})|*.{1}", ext.ToUpper(), ext);
                dialog.DefaultExt = ext;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        // Документ отчёта: подписи страниц, поля "подпись: значение", таблицы строками
        CompositeLink ReportLink(PrintingSystem ps)
        {
            StringBuilder text = new StringBuilder();
            // The report itself is passed in, so its caption heads the text.
            ReportUtils.DoAction(new List<BaseControl> { mediator.Report }, (x) => AppendControl(text, x));
            CompositeLink link = new CompositeLink(ps);
            // Trim drops the blank line AppendControl puts before the report caption.
            link.Links.Add(new TextLink(text.ToString().Trim(), "Courier New", 10f));
            link.CreateDocument();
            return link;
        }

        // Документ таблиц: на таблицу одна ссылка - подпись, строка заголовков и строки, ячейки через табуляцию
        CompositeLink GridsLink(PrintingSystem ps)
        {
            CompositeLink link = new CompositeLink(ps);
            ReportUtils.DoAction(mediator.Report.Children, (x) =>
            {
                if (x is BaseGrid)
                {
                    IEnumerable<string> lines = GridCells(x as BaseGrid).Select(cells => String.Join("\t", cells));
                    link.Links.Add(new TextLink(x.Caption + "\n" + String.Join("\n", lines), "Courier New", 10f));
                }
            });
            link.CreateDocument();
            return link;
        }

        // Строки текста элемента: страница и группа - подпись, поле - "подпись: значение",
        // таблица - подпись и выровненные столбцы. Столбцы и ячейки таблиц (без страницы) пропускаются.
        public static void AppendControl(StringBuilder text, BaseControl bc)
        {
            if (bc is Page)
            {
                // A blank line separates pages.
                text.AppendLine().AppendLine(bc.Caption);
            }
            else if (bc is BaseGrid)
            {
                List<string[]> lines = GridCells(bc as BaseGrid);
                // Width of column i is its longest cell over header and rows; e.g. header "Sum"
                // with cells "12" and "1500" gives 4.
                int[] widths = lines[0].Select((c, i) => lines.Max(l => l[i].Length)).ToArray();
                text.AppendLine(bc.Caption);
                foreach (string[] cells in lines)
                {
                    // Each cell is padded to its column width and cells are joined with " | ".
                    text.AppendLine(String.Join(" | ", cells.Select((c, i) => c.PadRight(widths[i]))));
                }
            }
            else if (bc is SimpleEdit)
            {
                // Only fields linked to a page by InitSouceMetaControlHandler are printed.
                if (bc.ParentPage != null) text.AppendLine(String.Format("{0}: {1}", bc.Caption, bc.Text));
            }
            else if (!(bc is GridRow))
            {
                // Groups and any other controls print their caption alone.
                text.AppendLine(bc.Caption);
            }
        }

        // Заголовки столбцов и строки таблицы; у таблицы с постоянными строками первый столбец - подписи строк
        static List<string[]> GridCells(BaseGrid grid)
        {
            bool captions = grid is Grid;
            List<string[]> lines = new List<string[]>();
            // A Grid header starts with an empty cell above the row-caption column.
            lines.Add((captions ? new[] { "" } : new string[0]).Concat(grid.Columns.Select(c => c.Caption)).ToArray());
            DataRow[] data = grid.Data.Select();
            // Read once: the getter rebuilds cells from Data and returns one row per Data row, so
            // rows[i] lines up with data[i].
            List<GridRow> rows = grid.Rows;
            for (int i = 0; i < data.Length; i++)
            {
                lines.Add((captions ? new[] { rows[i].Caption } : new string[0]).Concat(data[i].ItemArray.Select(Convert.ToString)).ToArray());
            }
            return lines;
        }
    }

    // Простой текст для печати
    public class TextLink : Link
    {
        public TextLink(string text, string fontName, float size) : base(text, fontName, size)
        {
        }
    }
}
