/*
 * Tests printing, export and the control protocol on the sample model file. Load builds an
 * EditorMediator over a real EditorView, loads the model through the mediator's private LoadFile,
 * and fills one field and one grid cell. Document runs one of Printing's private link builders on
 * a fresh PrintingSystem, and the tests export and read back PDF (through the external pdftotext
 * tool), RTF and XLS, or build the protocol text through ProtoValidator. Private members are found
 * by name through reflection, so renaming them fails only at run time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraPrinting;
using NPOI.HSSF.UserModel;
using torbetra.Common.ControlModel;
using torbetra.Common.Mediator;
using torbetra.Common.Validator;
using torbetra.Common.View;
using Xunit;

namespace Editor.Tests
{
    public class PrintingTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // Анкета из модели, загруженная как в программе; поле и ячейка заполнены
        static EditorMediator Load(EditorView view)
        {
            EditorMediator mediator = new EditorMediator(view, null, "");
            // The path is relative, so the model is looked up from the test run's current
            // directory.
            typeof(EditorMediator).GetMethod("LoadFile", Private).Invoke(mediator, new object[] { Path.Combine("Models", "АнкетаОрганизации.xml") });
            Find(mediator, "Наименование").EditValue = "ООО Ромашка";
            ((BaseGrid)Find(mediator, "Таблица_Показатели")).Data.Rows[0][0] = "1500";
            return mediator;
        }

        static BaseControl Find(EditorMediator mediator, string name)
        {
            return ReportUtils.GetControlByName(mediator.Report, name);
        }

        // Документ, который строит Printing (без диалога выбора файла)
        static PrintingSystem Document(EditorMediator mediator, string method)
        {
            PrintingSystem ps = new PrintingSystem();
            // The private method is called with the PrintingSystem as its only argument. The tests
            // pass "ReportLink" for the whole report and "GridsLink" for the grids, and the method
            // fills the system's links and document without any file dialog.
            typeof(Printing).GetMethod(method, Private).Invoke(new Printing(mediator), new object[] { ps });
            return ps;
        }

        static HSSFWorkbook ReadXls(PrintingSystem ps)
        {
            // GetTempFileName creates an empty file, which ExportToXls then overwrites through
            // File.Create.
            string path = Path.GetTempFileName();
            ps.ExportToXls(path);
            // The workbook is built from the stream inside the using, so disposing the stream
            // afterwards does not affect the returned object.
            using (FileStream stream = File.OpenRead(path)) return new HSSFWorkbook(stream);
        }

        // Экспорт в PDF, RTF и Excel: в каждом файле подписи и значения отчёта читаются по-русски
        [Fact]
        public void ExportsHoldCaptionsAndValues()
        {
            using (EditorView view = new EditorView())
            {
                PrintingSystem ps = Document(Load(view), "ReportLink");
                string pdf = Path.GetTempFileName(), rtf = Path.GetTempFileName();
                ps.ExportToPdf(pdf);
                ps.ExportToRtf(rtf);
                // With "-" as its output argument, pdftotext prints the extracted text to standard
                // output. The tool must be on PATH for this test.
                ProcessStartInfo info = new ProcessStartInfo("pdftotext", pdf + " -") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
                string rtfText = Regex.Replace(File.ReadAllText(rtf), @"\\u(\d+)\?", m => ((char)int.Parse(m.Groups[1].Value)).ToString());
                HSSFWorkbook xls = ReadXls(ps);
                string xlsText = "";
                // Only column 0 of the first sheet is read. ExportToXls splits each line on tabs,
                // so a line with no tab arrives whole in that cell.
                for (int i = 0; i <= xls.GetSheetAt(0).LastRowNum; i++) xlsText += xls.GetSheetAt(0).GetRow(i).GetCell(0).StringCellValue + "\n";
                foreach (string text in new[] { Process.Start(info).StandardOutput.ReadToEnd(), rtfText, xlsText })
                {
                    Assert.Contains("Анкета организации", text);
                    Assert.Contains("Полное наименование: ООО Ромашка", text);
                    // Any amount of whitespace is allowed around the "|", so the check does not
                    // depend on the column widths used in the text output.
                    Assert.Matches(@"Выручка\s+\|\s+1500", text);
                }
            }
        }

        // Экспорт XTDD в Excel: таблица на своём листе, строка заголовков столбцов и строки с подписями
        [Fact]
        public void XtddExcelPutsEachGridOnItsSheet()
        {
            using (EditorView view = new EditorView())
            {
                HSSFWorkbook xls = ReadXls(Document(Load(view), "GridsLink"));
                // ExportToXls makes one sheet per link, so this count is the number of links that
                // GridsLink adds.
                Assert.Equal(4, xls.NumberOfSheets);
                // Row 1 holds the column headers. The data row filled in Load appears at sheet row
                // 2, with its caption in column 0 and the value from data column 0 in sheet column
                // 1.
                Assert.Equal("Текущий год", xls.GetSheetAt(0).GetRow(1).GetCell(2).StringCellValue);
                Assert.Equal("Выручка", xls.GetSheetAt(0).GetRow(2).GetCell(0).StringCellValue);
                Assert.Equal("1500", xls.GetSheetAt(0).GetRow(2).GetCell(1).StringCellValue);
            }
        }

        static string Protocol(EditorMediator mediator)
        {
            List<BaseControl> flat = new List<BaseControl>();
            // The private GetAllChildrenReport appends the report's controls into the list it is
            // given, and ProcessReport then works on that flat list.
            typeof(EditorMediator).GetMethod("GetAllChildrenReport", Private).Invoke(mediator, new object[] { mediator.Report.Children, flat });
            return ProtoValidator.ProcessReport(flat);
        }

        // Протокол контроля: значения, затем блок контроля с незаполненными обязательными полями или без ошибок
        [Fact]
        public void ProtocolNamesEmptyMandatoryFields()
        {
            using (EditorView view = new EditorView())
            {
                EditorMediator mediator = Load(view);
                string text = Protocol(mediator);
                // Everything before this index is the values part and everything after it is the
                // control block. The assertions below check each side separately.
                int control = text.IndexOf("Блок контроля");
                Assert.True(text.IndexOf("Полное наименование: ООО Ромашка") < control);
                Assert.Contains("На странице «Сведения об организации» не заполнено обязательное поле «Город»", text.Substring(control));
                // Load filled Наименование, so its caption must not be listed among the empty
                // mandatory fields.
                Assert.DoesNotContain("«Полное наименование»", text.Substring(control));

                // Once these three get a value next to the name filled in Load, the protocol must
                // report no errors. The test thus pins these as the model's only other unfilled
                // mandatory fields.
                foreach (string name in new[] { "INNOR", "Город", "ФИО" }) Find(mediator, name).EditValue = "1";
                // TrimEnd drops trailing line breaks, so only the last two lines of the protocol
                // are compared, joined by the platform's NewLine.
                Assert.EndsWith("Блок контроля" + Environment.NewLine + "Ошибок контроля не обнаружено", Protocol(mediator).TrimEnd());
            }
        }
    }
}
