/*
 * Root of the model: Report is the top page read from and written to the report file, adding an
 * identifier, model version, attachment rules, attached files and dictionaries. ReportChange is a
 * flag whose setter raises Report_Change. After loading, InitSouceMetaControlHandler sets each
 * control's ParentPage, which ReportUtils.ReportOf and printing rely on, and InitialDefaultValues
 * fills fields from matching user settings. The smaller classes hold dictionaries, attached files,
 * the encoding choice and a holder for a report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;

namespace torbetra.Common.ControlModel
{
    public enum ViewType
    {
        Editor
    }

    [XmlRoot("Report")]
    public class Report : Page
    {
        bool reportChange;

        public Report()
        {
            File = new List<FileList>();
            MetaData = new MetaData();
            SerialaizerConfig = new SerialaizerConfig();
        }

        public event EventHandler Report_Change;

        [XmlAttribute]
        public string guid { get; set; }

        [XmlAttribute]
        public string ModelVersionNumber { get; set; }

        // Разрешено ли прикреплять файлы к отчёту и обязательно ли это
        [XmlAttribute, DefaultValue(false)]
        public bool AttachFile { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool AttachFileIsMandatory { get; set; }

        [XmlAttribute]
        public string endOfNameCB_ES550P { get; set; }

        [XmlElement("File")]
        public List<FileList> File { get; set; }

        public MetaData MetaData { get; set; }

        [XmlIgnore]
        public ViewType RunMode { get; set; }

        // Отчёт уже сохранён или загружен из файла
        [XmlIgnore]
        public bool EditorSave { get; set; }

        [XmlIgnore]
        public SerialaizerConfig SerialaizerConfig { get; set; }

        [XmlIgnore]
        public bool ReportChange
        {
            get { return reportChange; }
            set
            {
                reportChange = value;
                // Raised on every set, even when the value does not change or is false.
                if (Report_Change != null) Report_Change(this, EventArgs.Empty);
            }
        }

        // Связывает каждый элемент со страницей, на которой он стоит
        public void InitSouceMetaControlHandler()
        {
            // The report is its own page, so top-level controls get the report as ParentPage.
            Link(this, this);
        }

        static void Link(BaseControl parent, Page page)
        {
            foreach (BaseControl control in parent.Children)
            {
                control.ParentPage = page;
                // A page becomes the page of everything under it, other controls pass theirs on;
                // e.g. Report > Page A > MetaConrol > SimpleEdit gives the edit Page A, and Page A
                // the report.
                Link(control, control as Page ?? page);
            }
        }

        // Поле, для которого есть настройка пользователя с тем же именем (INNOR, KPPOR),
        // получает её значение, остальные сохраняют значение из модели
        public void InitialDefaultValues()
        {
            Properties.Settings settings = Properties.Settings.Default;
            ReportUtils.DoAction(Children, (x) =>
            {
                // Checked first because reading a setting that does not exist through the indexer
                // throws.
                if (x is SimpleEdit && x.Name != null && settings.Properties[x.Name] != null)
                {
                    x.EditValue = Convert.ToString(settings[x.Name]);
                }
            });
        }
    }

    public class MetaData
    {
        public MetaData()
        {
            Dictionarys = new List<DictionaryList>();
        }

        [XmlElement("Dictionary")]
        public List<DictionaryList> Dictionarys { get; set; }
    }

    // Справочник модели
    public class DictionaryList
    {
        public DictionaryList()
        {
            Items = new List<DictionaryItem>();
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement("Item")]
        public List<DictionaryItem> Items { get; set; }
    }

    public class DictionaryItem
    {
        [XmlAttribute]
        public string Description { get; set; }
    }

    // Прикреплённый файл: имя и содержимое в base64
    public class FileList
    {
        public FileList()
        {
        }

        public FileList(string name, string data, string type)
        {
            Name = name;
            Data = data;
            Type = type;
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        /// <summary>
        /// The file content in base64 becomes the element's text, not an attribute.
        /// </summary>
        [XmlText]
        public string Data { get; set; }
    }

    public class SerialaizerConfig
    {
        public Encoding GetEncoding()
        {
            // Returns UTF-8 whatever the report holds.
            return Encoding.UTF8;
        }
    }

    // Сетка зависимых элементов: отчёт, элементы которого она связывает
    public class DependantControl
    {
        public Report Report { get; private set; }

        public void Init(Report report)
        {
            Report = report;
        }
    }
}
