/*
 * Tests the import of a bank rejection message into the notification form and the building of the
 * 550-P receipt from it, calling private EditorMediator methods through reflection. Open loads the
 * form model and writes a message with records 1..3 into a new temporary folder. Each test imports
 * that message with ImportXMLTableOTKAZ and may then edit the form's grids and fields. Receipt
 * serializes the result, checks it against the XSD and parses it, so every receipt assertion runs
 * on schema-valid output.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using torbetra.Common.ControlModel;
using torbetra.Common.Mediator;
using torbetra.Common.Serializer;
using torbetra.Common.View;
using Xunit;

namespace Editor.Tests
{
    public class Receipt550PTests
    {
        /// <summary>
        /// Message date in ISO form. The receipt test expects DATE_ES in the receipt as
        /// day/month/year with slashes, while the rejection test passes a dotted date instead so
        /// that the import fails.
        /// </summary>
        const string Date = "2024-05-14";

        /// <summary>
        /// Looks up a non-public instance method by name alone, so the name must belong to a single
        /// method; GetMethod throws AmbiguousMatchException for overloads.
        /// </summary>
        static object Call(EditorMediator mediator, string name, params object[] args)
        {
            try
            {
                return typeof(EditorMediator).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mediator, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the mediator's own exception so that Assert.Throws<XmlException> sees
                // it instead of the reflection wrapper.
                throw e.InnerException;
            }
        }

        // Форма уведомления из модели и сообщение банка с записями 1..3 в свежей папке
        static EditorMediator Open(EditorView view, string date, out string message)
        {
            // With an empty model path the mediator starts with no report, and LoadFile below
            // supplies one.
            EditorMediator mediator = new EditorMediator(view, null, "");
            string models = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models");
            Call(mediator, "LoadFile", Path.Combine(models, "УведомлениеОПринятииНепринятииЭС.xml"));
            // A GUID folder gives each test its own copy of the fixed file name, which the ES
            // field is later expected to show unchanged.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            message = Path.Combine(dir, "CB_ES550P_12345678_001.xml");
            new XDocument(new XElement("СообщОтказ_115ФЗ", new XElement("ДатаСообщения", date),
                Enumerable.Range(1, 3).Select(i => new XElement("НомерЗаписи", i)))).Save(message);
            return mediator;
        }

        /// <summary>
        /// The `as` cast yields null for a control that is not a grid, and reading Data then throws
        /// NullReferenceException rather than returning an empty table.
        /// </summary>
        static DataTable Table(EditorMediator mediator, string name)
        {
            return (ReportUtils.GetControlByName(mediator.Report, name) as BaseGrid).Data;
        }

        static string Value(EditorMediator mediator, string name)
        {
            return ReportUtils.GetControlByName(mediator.Report, name).Text;
        }

        static XDocument Receipt(EditorMediator mediator)
        {
            // Serialize550P returns the receipt as bytes, and the XSD check runs on those same
            // bytes before they are parsed.
            byte[] kvit = (byte[])Call(mediator, "Serialize550P", mediator.Report);
            Assert.True(new XmlFactory().CheckXSD(kvit));
            return XDocument.Load(new MemoryStream(kvit));
        }

        [Fact]
        public void LoadMessageFillsRecordsAndFields()
        {
            using (EditorView view = new EditorView())
            {
                string message;
                EditorMediator mediator = Open(view, Date, out message);
                // The import fills ERRORS_ES with one row per record, REZ_ES with the record
                // count, and ES, SIZE_ES and DATE_ES with the message file's name, byte length and
                // date.
                Call(mediator, "ImportXMLTableOTKAZ", mediator.Report, message);
                Assert.Equal(new[] { "1", "2", "3" }, Table(mediator, "ERRORS_ES").Rows.Cast<DataRow>().Select(r => r[0]));
                Assert.Equal("3", Value(mediator, "REZ_ES"));
                Assert.Equal("CB_ES550P_12345678_001.xml", Value(mediator, "ES"));
                Assert.Equal(new FileInfo(message).Length.ToString(), Value(mediator, "SIZE_ES"));
                // Both sides are parsed so that only the date value counts and not the text format
                // the field uses.
                Assert.Equal(DateTime.Parse(Date), DateTime.Parse(Value(mediator, "DATE_ES")));
            }
        }

        // Уведомление о принятии: три записи, ошибка к записи 2 не повторяет её, ИНН_КПП,
        // настройки получают ИНН и КПП этого запуска
        [Fact]
        public void ReceiptHoldsRecordsAndValidates()
        {
            using (EditorView view = new EditorView())
            {
                string message;
                EditorMediator mediator = Open(view, Date, out message);
                Call(mediator, "ImportXMLTableOTKAZ", mediator.Report, message);
                // Adds an error row for record 2. IdInfoOR must still list each record once, and
                // KOD_ERR must appear exactly once.
                Table(mediator, "Таблица_Ошибка").Rows.Add("2", "Сумма не указана");
                // The remainder of the clock ticks modulo 10^10 is padded to ten digits; ticks
                // ending in 0000012345 give "0000012345". Because each run gets a fresh value, the
                // settings check below can only pass if this run wrote it.
                string inn = (DateTime.Now.Ticks % 10000000000).ToString("D10");
                ReportUtils.GetControlByName(mediator.Report, "INNOR").EditValue = inn;
                ReportUtils.GetControlByName(mediator.Report, "KPPOR").EditValue = "123456789";
                XDocument kvit = Receipt(mediator);
                // IDNOR joins INN and KPP with an underscore.
                Assert.Equal(inn + "_123456789", kvit.Root.Element("IDNOR").Value);
                Assert.Equal(new[] { "1", "2", "3" }, kvit.Descendants("IdInfoOR").Select(e => e.Value));
                Assert.Equal("000003", kvit.Descendants("KOD_ERR").Single().Value);
                Assert.Equal("14/05/2024", kvit.Root.Element("DATE_ES").Value);
                Assert.Equal(inn, torbetra.Common.Properties.Settings.Default.INNOR);
            }
        }

        // Сообщение не по схеме: строка ошибки с номером 5, уведомление о непринятии с её кодом
        [Fact]
        public void RejectedMessageGivesReceiptWithErrorCode()
        {
            using (EditorView view = new EditorView())
            {
                string message;
                EditorMediator mediator = Open(view, "14.05.2024", out message);
                Assert.Throws<XmlException>(() => Call(mediator, "ImportXMLTableOTKAZ", mediator.Report, message));
                DataRow error = Table(mediator, "Таблица_Ошибка").Rows.Cast<DataRow>().Single();
                Assert.Equal("5", error[0]);
                Assert.StartsWith("строка 3 - позиция ", (string)error[1]);
                ReportUtils.GetControlByName(mediator.Report, "INNOR").EditValue = "1234567890";
                XDocument kvit = Receipt(mediator);
                // The error number is padded to six digits (5 becomes 000005), and NAM_ERR repeats
                // the row's text unchanged.
                Assert.Equal("000005", kvit.Descendants("KOD_ERR").Single().Value);
                Assert.Equal(error[1], kvit.Descendants("NAM_ERR").Single().Value);
            }
        }
    }
}
