/*
 * Tests the organization questionnaire form: default values of a new report, saving and reopening
 * it, mandatory-field checks, saving and loading one page, the two-way link between a shown page's
 * grids and their DataTables, CSV export and import, and attachments. xUnit builds a new instance
 * for every test, so each test gets its own view, its own mediator opened on the model, and its
 * own temporary file. Dispose releases the view and deletes the file. Private mediator methods are
 * called through Call, and pages are looked up in the static ReportUtils.ReportPages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using torbetra.Common.ControlModel;
using torbetra.Common.Mediator;
using torbetra.Common.Serializer;
using torbetra.Common.Validator;
using torbetra.Common.View;
using Xunit;

namespace Editor.Tests
{
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// The model is read from the Models folder next to the test binaries.
        /// </summary>
        static readonly string Model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "АнкетаОрганизации.xml");
        readonly EditorView view = new EditorView();
        readonly EditorMediator mediator;
        /// <summary>
        /// GetTempFileName creates an empty file at once; tests overwrite it, and Dispose deletes
        /// it.
        /// </summary>
        readonly string file = Path.GetTempFileName();

        public ReportTests()
        {
            // Given a model path, the mediator opens the model while it is constructed, so
            // mediator.Report is ready for every test; StartTests shows that an empty path leaves
            // it null.
            mediator = new EditorMediator(view, null, Model);
        }

        public void Dispose()
        {
            view.Dispose();
            File.Delete(file);
        }

        /// <summary>
        /// Matching on both name and argument count picks between overloads, such as
        /// SerializeReport with no arguments or with a page. Exceptions reach the test wrapped in
        /// TargetInvocationException.
        /// </summary>
        object Call(string name, params object[] args)
        {
            return typeof(EditorMediator).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(mediator, args);
        }

        BaseControl Control(string name)
        {
            return ReportUtils.GetControlByName(mediator.Report, name);
        }

        Page Page(string name)
        {
            // Single throws if no page or more than one page has this name.
            return ReportUtils.ReportPages.Single(p => p.Name == name);
        }

        [Fact]
        public void NewReportTakesOrganizationSettingsAndLinksPages()
        {
            // The INNOR setting is restored in finally so that the value used here does not leak
            // into other tests.
            string saved = torbetra.Common.Properties.Settings.Default.INNOR;
            torbetra.Common.Properties.Settings.Default.INNOR = "7701234567";
            try
            {
                Report report;
                using (XmlTextReader reader = new XmlTextReader(Model))
                {
                    report = new FormSerializer().Deserialize(reader, true);
                }
                // InitialDefaultValues gives the report a guid and copies INNOR from the settings
                // into the matching control.
                report.InitialDefaultValues();
                Assert.False(string.IsNullOrEmpty(report.guid));
                BaseControl inn = ReportUtils.GetControlByName(report, "INNOR");
                Assert.Equal("7701234567", inn.Text);
                Assert.Equal("Сведения", inn.ParentPage.Name);
                // GetControlByName also finds the compound Адрес control, and its child Город
                // reports Сведения as its page.
                Assert.Equal("Адрес", ((MetaConrol)ReportUtils.GetControlByName(report, "Адрес")).Name);
                Assert.Equal("Сведения", ReportUtils.GetControlByName(report, "Город").ParentPage.Name);
            }
            finally
            {
                torbetra.Common.Properties.Settings.Default.INNOR = saved;
            }
        }

        [Fact]
        public void EditEnablesSaveAndSavedReportOpensWithSameValues()
        {
            // A freshly opened report has Save disabled. Setting ReportChange enables it, and
            // LoadFile disables it again.
            Assert.False(view.SaveButton.Enabled);
            Control("INNOR").EditValue = "7701234567";
            ((BaseGrid)Control("Таблица_Показатели")).Data.Rows[1][0] = "25";
            ((BaseGrid)Control("Таблица_Счета")).Data.Rows.Add("Банк", "40702810");
            mediator.Report.ReportChange = true;
            Assert.True(view.SaveButton.Enabled);
            // The report is saved as text and reopened with LoadFile. The grid cell and the added
            // account row must survive, while the row caption still comes from the model.
            File.WriteAllText(file, (string)Call("SerializeReport"));

            Call("LoadFile", file);
            Assert.False(view.SaveButton.Enabled);
            Assert.Equal("7701234567", Control("INNOR").Text);
            Assert.Equal("25", ((BaseGrid)Control("Таблица_Показатели")).Data.Rows[1][0]);
            Assert.Equal(new object[] { "Банк", "40702810" }, ((BaseGrid)Control("Таблица_Счета")).Data.Rows[0].ItemArray);
            Assert.Equal("Численность", ((Grid)Control("Таблица_Показатели")).Rows[1].Caption);
        }

        [Fact]
        public void CheckNamesEmptyMandatoryFieldsOfPageOrReport()
        {
            // A null page checks the whole report. Errors come out in field order, and each
            // error's text names the page caption and the field caption.
            List<CustomErrorInfo> errors = (List<CustomErrorInfo>)Call("GetError", null, false);
            Assert.Equal(new[] { "Наименование", "INNOR", "Город", "ФИО" }, errors.Select(e => e.control.Name));
            Assert.Equal("На странице «Сведения об организации» не заполнено обязательное поле «ИНН»", errors[1].ToString());
            Assert.Equal("Руководитель", errors[3].page.Name);

            // Passing a page limits the check to that page's fields.
            List<CustomErrorInfo> page = (List<CustomErrorInfo>)Call("GetError", Page("Руководитель"), false);
            Assert.Equal("ФИО", page.Single().control.Name);
            // Any non-empty value satisfies a mandatory field, so filling these four clears the
            // list.
            foreach (string name in new[] { "Наименование", "INNOR", "Город", "ФИО" }) Control(name).EditValue = "x";
            Assert.Empty((List<CustomErrorInfo>)Call("GetError", null, false));
        }

        [Fact]
        public void SectionSavedFromPageLoadsBackIntoIt()
        {
            Page page = Page("Показатели");
            ((BaseGrid)Control("Таблица_Счета")).Data.Rows.Add("Банк", "40702810");
            // SerializeReport with a page saves only that page's section. The table is cleared
            // afterwards, so the restored row can only have come from the file.
            File.WriteAllText(file, (string)Call("SerializeReport", page));
            ((BaseGrid)Control("Таблица_Счета")).Data.Clear();

            new EditorViewSerializer().Deserialize(file, page);
            Assert.Equal(new object[] { "Банк", "40702810" }, ((BaseGrid)Control("Таблица_Счета")).Data.Rows[0].ItemArray);
            // Opening the file with FileShare.None fails unless Deserialize released its handle.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

            // Показанная страница перерисовывается после каждой загруженной строки; подписи строк модели остаются
            typeof(EditorView).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { page });
            // A second load, this time into a shown page, takes the redraw path and must not
            // replace the model's row captions.
            new EditorViewSerializer().Deserialize(file, page);
            Assert.Equal("Численность", ((Grid)Control("Таблица_Показатели")).Rows[1].Caption);
        }

        // Таблица показанной страницы следует за Data, а ввод в новую строку и удаление строки записывает в Data
        [Fact]
        public void PageGridShowsDataAndWritesTypedRowsBack()
        {
            Page page = Page("Показатели");
            // ShowPage builds the page's DataGridViews, and Show is needed for a grid to enter
            // edit mode. Each grid's Tag holds the BaseGrid it shows.
            typeof(EditorView).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { page });
            view.Show();
            BaseGrid accounts = (BaseGrid)Control("Таблица_Счета");
            DataGridView grid = page.EditorPanel.Controls.OfType<DataGridView>().Single(g => g.Tag == accounts);
            // A row added to Data appears in the grid with no further call.
            accounts.Data.Rows.Add("Сбербанк", "40702810");
            Assert.Equal("Сбербанк", grid.Rows[0].Cells[0].Value);

            // Row 1 is the grid's new-row line. Typing there and moving the current cell commits a
            // new Data row. RemoveAt(0) then deletes the first row, and Select returns only
            // undeleted rows, leaving just the typed one.
            grid.CurrentCell = grid.Rows[1].Cells[0];
            grid.BeginEdit(true);
            grid.EditingControl.Text = "ВТБ";
            grid.CurrentCell = grid.Rows[1].Cells[1];
            grid.Rows.RemoveAt(0);
            Assert.Equal("ВТБ", accounts.Data.Select().Single()[0]);
            // Removing the page leaves the rows in Data.
            page.Remove();
            Assert.Single(accounts.Data.Select());
        }

        [Fact]
        public void TablesExportedToCsvLoadBackIntoPage()
        {
            Page page = Page("Показатели");
            ((BaseGrid)Control("Таблица_Показатели")).Data.Rows[0][1] = "100";
            ((BaseGrid)Control("Таблица_Счета")).Data.Rows.Add("Сбербанк", "40702810");
            // Output is in code page 1251: a page line, then for each table a header with its row
            // and column counts and one CDATA line per row with cells joined by ';'. For example,
            // the 2×2 table gives "CDATA;;100" for its first row and a bare "CDATA" for its empty
            // second row.
            Call("ExportTablesCSV", page, file);
            Assert.Equal(new[] { "Страница;Показатели", "Таблица;Таблица_Показатели;2;2", "CDATA;;100", "CDATA",
                "Таблица;Таблица_Счета;1;2", "CDATA;Сбербанк;40702810" }, File.ReadAllLines(file, Encoding.GetEncoding(1251)));

            ((BaseGrid)Control("Таблица_Счета")).Data.Clear();
            // Import fills the cleared table back from the CSV.
            Call("ImportTablesCSV", page, file);
            Assert.Equal(new object[] { "Сбербанк", "40702810" }, ((BaseGrid)Control("Таблица_Счета")).Data.Rows[0].ItemArray);
        }

        [Fact]
        public void AttachmentsAreListedSavedWithReportAndKeptInsideTheirFolder()
        {
            // An attachment is kept as Base64 text in Report.File, and RefreshFileList shows it in
            // the mediator's list view.
            mediator.Report.File.Add(new FileList("a.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes("текст")), "File"));
            Call("RefreshFileList");
            Assert.Equal("a.txt", mediator.lv.Items.Cast<System.Windows.Forms.ListViewItem>().Single().Text);
            File.WriteAllText(file, (string)Call("SerializeReport"));

            Call("LoadFile", file);
            Assert.Equal("текст", Encoding.UTF8.GetString(Convert.FromBase64String(mediator.Report.File.Single().Data)));
            MethodInfo path = typeof(EditorMediator).GetMethod("GetAttachmentPath", BindingFlags.NonPublic | BindingFlags.Static);
            // GetAttachmentPath joins a folder and a file name. A name that leads out of the
            // folder, such as "../a.txt", raises IOException, which reflection wraps.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "a.txt"), path.Invoke(null, new object[] { Path.GetTempPath(), "a.txt" }));
            Exception refused = Assert.Throws<TargetInvocationException>(() => path.Invoke(null, new object[] { Path.GetTempPath(), "../a.txt" }));
            Assert.IsType<IOException>(refused.InnerException);
        }
    }
}
