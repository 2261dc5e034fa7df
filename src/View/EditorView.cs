using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using torbetra.Common.Control;
using torbetra.Common.ControlModel;

namespace torbetra.Common.View
{
    // Главное окно: меню, дерево страниц, страница, прикреплённые файлы, строка состояния
    public class EditorView : Form, IEditorWindow
    {
        readonly EditorModel model = new EditorModel();
        readonly PageManager pageManager;
        readonly List<ToolStripItem> reportItems = new List<ToolStripItem>();
        readonly Panel pageArea = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        readonly ToolStripStatusLabel status = new ToolStripStatusLabel();

        public event EventHandler SaveAs, ExportToPdf, ExportToRtf, ExportToExcel, AboutProgram, NetworkSettings,
            Save, LoadFile, OpenModels, SavePacketAs, SendPacket, DocumentsSubmitterOpen, CreateNew, PrintPacket,
            AddSign, OrganizationData, AttachFile, ExportXtddExcel, LoadSection, SaveSection, LoadTablesCSV,
            SaveTablesCSV, LoadTableOTKAZ, SaveConvertedTableOTKAZ, ConvertPacket, SaveCheckProtocol, MakeArchive,
            Encode, Help;
        public new event ValidatingEventHandler Validating;

        public EditorView()
        {
            title = "Редактор анкет";
            Text = title;
            Size = new Size(1100, 750);
            pageManager = new PageManager(this);
            tlControls = new TreeList { Dock = DockStyle.Left, Width = 280, HideSelection = false };
            tlControls.AfterSelect += (s, e) => ShowPage(e.Node.Tag as Page);
            PanelFile = new Panel { Dock = DockStyle.Fill, Visible = false };
            splitterControl = new SplitContainerControl { Dock = DockStyle.Fill };
            splitterControl.Panel1.Controls.Add(PanelFile);
            splitterControl.Panel2.Controls.Add(pageArea);
            splitterControl.SplitterPosition = 1;
            splitterControl.FixedPanel = SplitFixedPanel.Panel1;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = AddMenu(menu, "Файл");
            Item(file, "Новый отчёт...", () => Raise(CreateNew), false);
            Item(file, "Открыть...", () => Raise(LoadFile), false);
            SaveButton = Item(file, "Сохранить", () => Raise(Save), false);
            SaveButton.Enabled = false;
            Item(file, "Сохранить как...", () => Raise(SaveAs), true);
            file.DropDownItems.Add(new ToolStripSeparator());
            Item(file, "Сохранить раздел...", () => Raise(SaveSection), true);
            Item(file, "Загрузить раздел...", () => Raise(LoadSection), true);
            Item(file, "Выгрузить таблицы страницы в CSV...", () => Raise(SaveTablesCSV), true);
            Item(file, "Загрузить таблицы страницы из CSV...", () => Raise(LoadTablesCSV), true);
            AttachFileButton = Item(file, "Прикрепить файл...", () => Raise(AttachFile), true);
            file.DropDownItems.Add(new ToolStripSeparator());
            Item(file, "Выход", Close, false);

            ToolStripMenuItem report = AddMenu(menu, "Отчёт");
            ValidateButton = Item(report, "Проверить", OnValidating, true);
            Item(report, "Протокол контроля (PDF)", () => Raise(SaveCheckProtocol), true);
            Item(report, "Экспорт в PDF...", () => Raise(ExportToPdf), true);
            Item(report, "Экспорт в RTF...", () => Raise(ExportToRtf), true);
            Item(report, "Экспорт в Excel...", () => Raise(ExportToExcel), true);
            Item(report, "Экспорт XTDD в Excel...", () => Raise(ExportXtddExcel), true);
            Item(report, "Печать...", () => Raise(PrintPacket), true);

            ToolStripMenuItem packet = AddMenu(menu, "Пакет");
            Item(packet, "Сохранить подписанный пакет...", () => Raise(SavePacketAs), true);
            Item(packet, "Добавить подпись...", () => Raise(AddSign), false);
            Item(packet, "Подписанный архив отчётов...", () => Raise(MakeArchive), false);
            Item(packet, "Зашифровать пакет...", () => Raise(Encode), false);
            Item(packet, "Преобразовать пакет в отчёт...", () => Raise(ConvertPacket), false);
            packet.DropDownItems.Add(new ToolStripSeparator());
            Item(packet, "Отправить отчёт", () => Raise(SendPacket), true);
            Item(packet, "Отправка документов...", () => Raise(DocumentsSubmitterOpen), false);

            ToolStripMenuItem p550 = AddMenu(menu, "550-П");
            LoadTableOTKAZButton = Item(p550, "Загрузить сообщение...", () => Raise(LoadTableOTKAZ), false);
            SaveConvertedTableOTKAZButton = Item(p550, "Сохранить уведомление...", () => Raise(SaveConvertedTableOTKAZ), false);

            ToolStripMenuItem service = AddMenu(menu, "Сервис");
            Item(service, "Обновить формы", () => Raise(OpenModels), false);
            Item(service, "Настройки сети...", () => Raise(NetworkSettings), false);
            Item(service, "Данные организации...", () => Raise(OrganizationData), false);

            ToolStripMenuItem help = AddMenu(menu, "Справка");
            Item(help, "Справка", () => Raise(Help), false);
            Item(help, "О программе", () => Raise(AboutProgram), false);

            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Items.Add(status);
            Controls.Add(splitterControl);
            Controls.Add(tlControls);
            Controls.Add(menu);
            Controls.Add(statusStrip);
            MainMenuStrip = menu;
            ReInit();
        }

        public TreeList tlControls { get; private set; }
        public BarButtonItem SaveButton { get; private set; }
        public BarButtonItem ValidateButton { get; private set; }
        public BarButtonItem LoadTableOTKAZButton { get; private set; }
        public BarButtonItem SaveConvertedTableOTKAZButton { get; private set; }
        public BarButtonItem AttachFileButton { get; private set; }
        public Panel PanelFile { get; private set; }
        public SplitContainerControl splitterControl { get; private set; }
        public string title { get; private set; }

        public string Title
        {
            set { Text = value; }
        }

        public Report Report
        {
            set
            {
                model.Report = value;
                pageManager.ReInit();
                tlControls.Nodes.Clear();
                if (value != null) AddNodes(tlControls.Nodes, value);
                tlControls.ExpandAll();
                ReInit();
            }
        }

        static ToolStripMenuItem AddMenu(MenuStrip menu, string caption)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(caption);
            menu.Items.Add(item);
            return item;
        }

        BarButtonItem Item(ToolStripMenuItem parent, string caption, Action click, bool needsReport)
        {
            BarButtonItem item = new BarButtonItem(caption);
            item.Click += (s, e) => click();
            parent.DropDownItems.Add(item);
            if (needsReport) reportItems.Add(item);
            return item;
        }

        void Raise(EventHandler handler)
        {
            if (handler != null) handler(model, EventArgs.Empty);
        }

        void OnValidating()
        {
            if (Validating == null) return;
            ValidatingEventArgs e = new ValidatingEventArgs { Page = null };
            Validating(model, e);
            if (e.Page != null) tlControls.SelectedNode = FindNode(tlControls.Nodes, e.Page);
        }

        // Узлы дерева - страницы отчёта
        static void AddNodes(TreeNodeCollection nodes, BaseControl control)
        {
            if (control is Page)
            {
                TreeNode node = nodes.Add(control.Caption);
                node.Tag = control;
                nodes = node.Nodes;
            }
            foreach (BaseControl child in control.Children) AddNodes(nodes, child);
        }

        static TreeNode FindNode(TreeNodeCollection nodes, Page page)
        {
            foreach (TreeNode node in nodes)
            {
                TreeNode found = node.Tag == page ? node : FindNode(node.Nodes, page);
                if (found != null) return found;
            }
            return null;
        }

        void ShowPage(Page page)
        {
            if (page == null) return;
            pageManager.GeneratePage(page);
            pageArea.Controls.Clear();
            pageArea.Controls.Add(page.EditorPanel);
            model.CurrentPage = page;
        }

        public void DisposeCurrentPage()
        {
            pageArea.Controls.Clear();
            model.CurrentPage = null;
        }

        // Пункты, которым нужен отчёт, доступны, пока он открыт; пункты 550-П включает посредник
        public void ReInit()
        {
            foreach (ToolStripItem item in reportItems) item.Enabled = model.Report != null;
            LoadTableOTKAZButton.Enabled = false;
            SaveConvertedTableOTKAZButton.Enabled = false;
        }

        // Первая страница с полями
        public void ShowFirstPage()
        {
            Page first = ReportUtils.ReportPages.FirstOrDefault(p => p.Children.Any(c => !(c is Page)));
            if (first != null) tlControls.SelectedNode = FindNode(tlControls.Nodes, first);
        }

        public void SetStatus(string text, int id)
        {
            status.Text = text;
            status.ForeColor = id == 1 ? Color.Red : SystemColors.ControlText;
        }

        public void SetTitle()
        {
            Text = model.Report == null ? title : title + " - " + model.Report.Caption;
        }

        public void SetTitleNetworkError()
        {
            Text = title + " - нет связи с сервером";
        }
    }
}
