/*
 * Connects an editor window's commands to report operations: loading, creating and saving .xtdd
 * reports and single sections, CSV import and export of page tables, file attachments, signed ZIP
 * packages, CMS encryption, exports and printing. The constructor subscribes one handler per
 * window event; each handler works on the inherited Report and updates buttons and status through
 * the same view, cast to IEditorWindow. A dedicated flow reads an XML refusal message into two
 * grids on the current page, keeping those grids' DataTables in listDataTable, and a later
 * conversion reads that dictionary to build and schema-check a KVIT reply. So the XML load must
 * come before the conversion, and both must run on this same mediator. Other shared fields are
 * used by paired methods. The writer sw is shared by ExportTablesCSV and ExportTable, and certColl
 * is filled by GetCertificate before EncryptMsg reads it.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using torbetra.Utils;
using torbetra.Common.ControlModel;
using torbetra.Common.View;
using torbetra.Common.Serializer;
using System.Security.Cryptography.Xml;
using torbetra.DocumentsSubmitter.Views;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using torbetra.Common.View.Dialog;
using System.Diagnostics;
using DevExpress.XtraPrinting;
using torbetra.Common.Control;
using System.Reflection;
using System.Xml.Schema;
using torbetra.Common.Validator;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Xml.Linq;
using torbetra.ElectroSignature;
using torbetra.Common.Properties;
using System.Security.Cryptography.Pkcs;

namespace torbetra.Common.Mediator
{
    /// <summary>
    /// Mediator for the report editor. Report and View are inherited from BaseMediator; this class
    /// replaces Report whenever a file is loaded or a new model is created, and keeps the window's
    /// buttons in step with it.
    /// </summary>
    public class EditorMediator : BaseMediator
    {
        /// <summary>
        /// Print and export engine bound to this mediator; recreated after each load or new report,
        /// and created on demand by the export handlers if still null.
        /// </summary>
        private Printing printer;
        /// <summary>
        /// The same object as View, cast to IEditorWindow. The view passed to the constructor must
        /// implement that interface, or the first event subscription throws a
        /// NullReferenceException.
        /// </summary>
        private IEditorWindow window;
        /// <summary>
        /// Backing field of Report_FileName: set to the chosen path by load and save, and to an
        /// empty string by v_CreateNew; v_Save reads its length to decide where to write.
        /// </summary>
        public string _report_filename;

        /// <summary>
        /// Directory containing the executing assembly, computed once when the mediator is created.
        /// </summary>
        string ApplicationDirName = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Builds, refreshes and disposes page views for the window; its status events are
        /// forwarded to the status bar by Pmanager_OnStatus.
        /// </summary>
        PageManager pmanager = null;
        /// <summary>
        /// Path given to the constructor; an empty string means no file is loaded at start.
        /// </summary>
        string _fileName = "";
        /// <summary>
        /// Set by v_LoadTableOTKAZ to the chosen XML path cut at its first dot.
        /// </summary>
        string _fileName550P = "";
        /// <summary>
        /// Static, so it is shared by every EditorMediator; LoadFile and v_CreateNew reinitialise
        /// it for the report they work on.
        /// </summary>
        public static DependantControl dependantControls = new DependantControl();

        /// <summary>
        /// List of attached files, configured in the constructor and filled by RefreshFileList; an
        /// item's index equals the index of its attachment in Report.File.
        /// </summary>
        public ListView lv = new ListView();


        
        /// <summary>
        /// Paths chosen during v_Encode; they keep their last values between runs.
        /// </summary>
        string SourceDocumentFolder = "";
        string SourceFileName = "";
        string EncryptFolder = "";
        string EncryptedFileName = "";
        /// <summary>
        /// Recipient certificate found by GetCertificate; EncryptMsg takes certColl, which
        /// GetCertificate fills as a side effect.
        /// </summary>
        X509Certificate2 cert = null;
        X509Certificate2Collection certColl = null;

        /// <summary>
        /// Subscribes every window event first, so handlers exist before any report is shown, then
        /// sets Report, creates the page manager and prepares the attachment list. filename must
        /// not be null, because only its length is tested; an empty name skips loading.
        /// </summary>
        public EditorMediator(ITreeListWindow view, Report report, string filename)
            : base(view)
        {
            _fileName = filename;
            IEditorWindow win = this.View as IEditorWindow;
            window = win;
            win.SaveAs += new EventHandler(v_SaveAs);
            win.ExportToPdf += new EventHandler(v_ExportToPdf);
            win.ExportToRtf += new EventHandler(v_ExportToRtf);
            win.ExportToExcel += new EventHandler(v_ExportToExcel);
            win.AboutProgram += new EventHandler(v_AboutProgram);
            win.NetworkSettings += new EventHandler(v_NetworkSettings);
            win.Save += new EventHandler(v_Save);
            win.LoadFile += new EventHandler(v_LoadFile);
            win.OpenModels += new EventHandler(v_OpenModels);
            win.SavePacketAs += new EventHandler(v_SavePacketAs);
            win.SendPacket += new EventHandler(v_SendPacket);
            win.DocumentsSubmitterOpen += new EventHandler(v_DocumentsSubmitterOpen);
            win.CreateNew += new EventHandler(v_CreateNew);
            win.Validating += new ValidatingEventHandler(v_Validating);
            win.PrintPacket += new EventHandler(v_Print);
            win.AddSign += new EventHandler(v_AddSign);
            win.OrganizationData += new EventHandler(v_OrganizationData);
            win.AttachFile += new EventHandler(v_AttachFile);
            win.ExportXtddExcel += new EventHandler(v_ExportXtddExcel);
            win.LoadSection += new EventHandler(v_LoadSection);
            win.SaveSection += new EventHandler(v_SaveSection);
            win.LoadTablesCSV += new EventHandler(v_LoadTablesCSV);
            win.SaveTablesCSV += new EventHandler(v_SaveTablesCSV);
            win.LoadTableOTKAZ += new EventHandler(v_LoadTableOTKAZ);
            win.SaveConvertedTableOTKAZ += new EventHandler(v_SaveConvertedTableOTKAZ);
            win.ConvertPacket += new EventHandler(v_ConvertPacket);
            win.SaveCheckProtocol += new EventHandler(v_SaveCheckProtocol);
            win.MakeArchive += new EventHandler(v_MakeArchive);
            win.Encode += new EventHandler(v_Encode);
            win.Help += new EventHandler(v_HelpForm);
            //
            Report = report;
            //
            pmanager = new PageManager(window);
            // Status text from page generation goes to the status bar with status ID 0.
            pmanager.OnStatus += new OnStatusPageManagerDelegate(Pmanager_OnStatus);
            // The list holds a single attachment icon, which is why RefreshFileList gives every
            // item ImageIndex 0.
            ImageList im = new ImageList();
            im.Images.Add(Properties.Resources.attach20);
            lv.Width = 100;
            lv.BorderStyle = BorderStyle.None;
            lv.BackColor = Color.FromArgb(235, 236, 239);
            lv.ShowItemToolTips = true;
            lv.SmallImageList = im;
            lv.MultiSelect = true;
            lv.View = System.Windows.Forms.View.SmallIcon;
            lv.MouseClick += new MouseEventHandler(lv_MouseClick);
            lv.MouseDoubleClick += new MouseEventHandler(lv_MouseDoubleClick);
           
            //
            if (filename.Length > 0)
            { 
                // A load failure is shown and swallowed, so the mediator is still built and keeps
                // the report passed in.
                try
                {
                    LoadFile(filename);
                }
                catch (Exception err)
                { 
                    ErrorHelper.Show(err);
                }
            }
        }

        /// <summary>
        /// Converts the current page into a KVIT XML file. The third child of the page must hold a
        /// name matching the pattern, e.g. "CB_ES550P_12345678_001.xml"; the match is not anchored,
        /// so such a name inside longer text also passes. Page errors can be overridden by the
        /// user, INNOR and KPPOR must be filled and are stored in user settings, and Serialize550P
        /// builds the bytes. The sender must be an EditorModel.
        /// </summary>
        void v_SaveConvertedTableOTKAZ(object sender, EventArgs e)
        {
            EditorModel model = sender as EditorModel;
            if (model.CurrentPage == null) return;
            //Проверка имени файла
            Regex regName = new Regex(@"(CB_ES550P_\d{8}_\d{3}[.][Xx][Mm][Ll])");
            // Needs at least three children on the current page and a non-null EditValue;
            // otherwise this line throws before any check runs.
            Match matchName = regName.Match(model.CurrentPage.Children[2].EditValue.ToString());
            if (!matchName.Success)
            {
                MessageBox.Show("Не заполнено поле Название файла", "Конвертация и сохранение по формату 639-П", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            //валидируем страницу
            List<CustomErrorInfo> current_list = GetError(model.CurrentPage);
            if (current_list != null && current_list.Count > 0)
                if (MessageBox.Show(current_list[0].ToString() + Environment.NewLine + "Все равно продолжить?", "Ошибки на текущей странице!", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No) return;
            //ищем ИНН и КПП Орнанизации
            BaseControl inn_or = ReportUtils.GetControlByName(Report, "INNOR");
            // The control found by name and its EditValue must be non-null, because ToString is
            // called before the emptiness test.
            if (String.IsNullOrEmpty(inn_or.EditValue.ToString()))
            {
                MessageBox.Show("Не заполнено поле КОД ОРГАНИЗАЦИИ.", "Конвертация и сохранение по формату 639-П", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Common.Properties.Settings.Default["INNOR"] = inn_or.EditValue.ToString();
            Common.Properties.Settings.Default.Save();
            BaseControl kpp_or = ReportUtils.GetControlByName(Report, "KPPOR");
            if (String.IsNullOrEmpty(kpp_or.EditValue.ToString()))
            {
                MessageBox.Show("Не заполнено поле КПП ОРГАНИЗАЦИИ.", "Конвертация и сохранение по формату 639-П", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Common.Properties.Settings.Default["KPPOR"] = kpp_or.EditValue.ToString();
            Common.Properties.Settings.Default.Save();
            string end = string.IsNullOrEmpty(Report.endOfNameCB_ES550P) ? "001" : Report.endOfNameCB_ES550P;
            string filename;
            try
            {
                // First throws when no top-level child is named ES, and ToString throws on a null
                // value; both leave filename empty, so the suggested name ends in "_.xml".
                filename = Report.Children.Where(children => children.Name == "ES").Select(children => children.EditValue.ToString()).First();
            }
            catch (Exception)
            {
                filename = "";
            }
                
            // The extension is stripped twice so that a double extension disappears, e.g. INNOR
            // "7700", KPPOR "7701" and ES "CB_ES550P_12345678_001.xml.zip" give
            // "UV_7700_7701_CB_ES550P_12345678_001.xml".
            string suggestedFileName = String.Format("UV_{0}_{1}_{2}.xml", inn_or.EditValue, kpp_or.EditValue, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(filename)));
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = suggestedFileName ?? "";
            dialog.Filter = "(*.xml)|*.xml";
            dialog.DefaultExt = "xml";
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            string path = dialog.FileName;
            try
            {
                // A null result, when there are no loaded tables or no error dictionary, writes
                // nothing and leaves the Save button as it is; schema failures are reported
                // separately from other errors.
                byte[] file550P = Serialize550P(model.CurrentPage);
                if (file550P != null)
                {
                    File.WriteAllBytes(path, file550P);
                    window.SaveButton.Enabled = false;
                }
            }
            catch (XmlSchemaValidationException sve)
            {
                MessageBox.Show(sve.Message, "Ошибка проверки валидации по схеме", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception err)
            {
                ErrorHelper.Show(err);
            }
        }

        /// <summary>
        /// Builds a KVIT object from the controls of the given page whose parent page has the named
        /// notice name, using the error dictionary "Ошибки" and the two grid tables stored by
        /// ImportXMLTableOTKAZ. Cases run in the order of the page's children, so INNOR must come
        /// before KPPOR for IDNOR to read "INN_KPP", e.g. "7700_7701"; in the other order the INNOR
        /// case overwrites. Returns null when the dictionary is missing or both tables are empty,
        /// otherwise the serialized bytes after CheckXSD has run on them.
        /// </summary>
        byte[] Serialize550P(Page page)
        {
            if (page == null) return null;
            //Список ошибок, Список причин, которые могут попасть в XML
            DictionaryList reason = Report.MetaData.Dictionarys.Where(d => d.Name == "Ошибки").SingleOrDefault();
            if (reason == null) return null;
            // составлем XML файл
            KVIT kvit = new KVIT();
            //загружаем данные
            DataTable errors_es=null;
            DataTable table_errors=null;
            try
            {
                // The dictionary indexer throws KeyNotFoundException when no XML table load has
                // run yet; an empty table is used instead so that the emptiness check below
                // decides.
                table_errors = this.listDataTable["Таблица_Ошибка"];
            }
            catch
            {
                table_errors = new DataTable();
            }
            try
            {
                errors_es = this.listDataTable["ERRORS_ES"];                
            }
            catch
            {
                errors_es = new DataTable();
            }
            //проверка
            if (errors_es.Rows.Count == 0 && table_errors.Rows.Count == 0)
            {
                MessageBox.Show("Чтобы начать выгрузку сообщения, " +
                              "необходимо попытаться загрузить данные!", "Формирование уведомления о принятии ЭС", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            //смотрим три ошибки - ИНН, КПП Банка, Стр.ошибки
            foreach (BaseControl bc in page.Children.Where(b => b.ParentPage.Name==(@"УведомлениеОПринятииНепринятииЭС")).ToList())
            {
                switch (bc.Name)
                {
                    case "INNOR":
                        kvit.IDNOR = bc.Text;
                        Common.Properties.Settings.Default[bc.Name] = bc.Text;
                        break;
                    case "KPPOR":
                        kvit.IDNOR += "_"+bc.Text;
                        Common.Properties.Settings.Default[bc.Name] = bc.Text;
                        break;
                    case "ES":
                        kvit.ES = bc.Text;
                        break;
                    case "SIZE_ES":
                        // An empty size becomes "0"; otherwise the text is copied unchanged.
                        kvit.SIZE_ES = String.IsNullOrEmpty(bc.Text) ? "0" : bc.Text;
                        break;
                    case "REZ_ES":
                        // An empty value gives 0; non-numeric text makes Int32.Parse throw
                        // FormatException to the caller.
                        kvit.RECNO_ES.nRec = String.IsNullOrEmpty(bc.Text) ? 0 : Int32.Parse(bc.Text);
                        break;
                    case "DATE_ES":
                        // The escaped slashes give day, month and four-digit year separated by
                        // literal '/' characters, whatever the culture's date separator is; an
                        // empty field uses the current date, and unparsable text throws.
                        kvit.DATE_ES = String.Format(@"{0:dd\/MM\/yyyy}", String.IsNullOrEmpty(bc.Text) ? DateTime.Now : DateTime.Parse(bc.Text));
                        break;
                    // Each loaded row becomes one _ES_REC with columns 0 and 1 as id and result.
                    // Every user error row whose first column equals that id, compared as text
                    // ignoring case, adds an _ERRORS_ES to it. The matching dictionary item is
                    // taken at the position given by the loaded row's first column parsed as an
                    // integer, so that column must be numeric and inside the dictionary's range.
                    case "ERRORS_ES":
                        if (errors_es != null && errors_es.Rows.Count > 0)
                        {
                            int cnt = 0;
                            foreach (DataRow row_errors in errors_es.Rows)
                            {
                                _ES_REC es_rec_node = new _ES_REC();
                                es_rec_node.IdInfoOR = row_errors[0].ToString();
                                es_rec_node.REZ_ES = row_errors[1].ToString();
                                kvit.RECNO_ES.ES_REC.Add(es_rec_node);
                                //ищем код и описание ошибки запольненной пользователем
                                foreach (DataRow row_table_errors in table_errors.Rows)
                                {
                                    if (String.Compare(row_table_errors[0].ToString(), row_errors[0].ToString(), true)== 0)//номера строк равны
                                    {
                                        _ERRORS_ES err_es_node = new _ERRORS_ES();
                                        err_es_node.nRec = cnt;
                                        _ERR_REC err_rec_node = new _ERR_REC();
                                        err_rec_node.RecId = 0;
                                        string descr = row_table_errors[1].ToString();
                                        String reasonDescription = reason.Items[Int32.Parse(row_errors[0].ToString())].Description;
                                        //Парсим Объект ошибки. На выходе два объекта строки - 1. КОД ошибки 2 тоже описание ошибки
                                        Regex reg = new Regex(@"^(?<code>\d{6})\s*-\s*(?<description>.*)$",RegexOptions.IgnoreCase);
                                        Match match = reg.Match(reasonDescription);
                                        if(match.Success)
                                        {
                                            err_rec_node.NAM_ERR = descr;
                                            err_rec_node.KOD_ERR = match.Groups["code"].ToString().Trim();
                                            //что-то странное. Причина и объяснение передается в ошибке информации об Организации
                                            err_es_node.ERR_REC.Add(err_rec_node);
                                        }
                                        es_rec_node.ERRORS_ES.Add(err_es_node);
                                    }
                                }
                            }
                        }
                        break;
                    // Used only when no loaded rows exist. Each user error row becomes an _ES_REC
                    // with a fixed placeholder id and result "0". Error numbers are 1-based here,
                    // so number 1 reads dictionary item 0 and the number 5 written for schema
                    // errors reads item 4.
                    case "Таблица_Ошибка":
                        if (errors_es == null || errors_es.Rows.Count == 0)
                        {
                            if (table_errors != null && table_errors.Rows.Count > 0)
                            {
                                foreach (DataRow row_table_errors in table_errors.Rows)
                                {
                                    _ES_REC es_rec_node = new _ES_REC();
                                    es_rec_node.IdInfoOR = "0000_000_00_0000000000000000";
                                    es_rec_node.REZ_ES = "0";
                                    _ERRORS_ES err_es_node = new _ERRORS_ES();
                                    err_es_node.nRec = 0;
                                    _ERR_REC err_rec_node = new _ERR_REC();
                                    err_rec_node.RecId = 0;
                                    string descr = row_table_errors[1].ToString();
                                    string reasonDescription = reason.Items[Int32.Parse(row_table_errors[0].ToString()) - 1].Description;
                                    //Парсим Объект ошибки. На выходе два объекта строки - 1. КОД ошибки 2 тоже описание ошибки
                                    Regex reg = new Regex(@"^(?<code>\d{6})\s*-\s*(?<description>.*)$", RegexOptions.IgnoreCase);
                                    Match match = reg.Match(reasonDescription);
                                    if (match.Success)
                                    {
                                        err_rec_node.NAM_ERR = descr;
                                        err_rec_node.KOD_ERR = match.Groups["code"].ToString().Trim();
                                        //Описание ошибки
                                        err_es_node.ERR_REC.Add(err_rec_node);
                                    }
                                    es_rec_node.ERRORS_ES.Add(err_es_node);
                                    //что-то странное. Причина и объяснение передается в ошибке информации об Организации??
                                    kvit.RECNO_ES.ES_REC.Add(es_rec_node);
                                }
                                // Taken from this grid control's own text, or the current date
                                // when it is empty; a DATE_KVIT control later in the page order
                                // overwrites it.
                                kvit.DATE_KVIT = String.Format(@"{0:dd\/MM\/yyyy}", String.IsNullOrEmpty(bc.Text) ? DateTime.Now : DateTime.Parse(bc.Text));
                            }
                            else
                            {
                                MessageBox.Show("Вы собираетесь сформировать сообщение, но ОБЕ таблицы пусты!\n"
                                    + "Необходимо либо загрузить присланный ЦБ файл,\n"
                                    + "Либо заполнить ТАБЛИЦУ ОШИБОК,\n"
                                    + "тогда будет сформировано Сообщение О Непринятии",
                                    "Сериализация отчета в формат 550П", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                throw (new Exception("Вы собираетесь сформировать сообщение, но ОБЕ таблицы пусты!\n"
                                    + "Необходимо либо загрузить присланный ЦБ файл,\n"
                                    + "Либо заполнить ТАБЛИЦУ ОШИБОК,\n"
                                    + "тогда будет сформировано Сообщение О Непринятии"));
                            }
                        }
                        break;
                    case "DATE_KVIT":
                        kvit.DATE_KVIT=String.Format(@"{0:dd\/MM\/yyyy}", String.IsNullOrEmpty(bc.Text) ? DateTime.Now : DateTime.Parse(bc.Text));
                        break;
                    case "TIME_KVIT":
                        // HH gives the 24-hour clock, so the time reads like "14:05:09".
                        kvit.TIME_KVIT=String.Format("{0:HH:mm:ss}", String.IsNullOrEmpty(bc.Text) ? DateTime.Now : DateTime.Parse(bc.Text));
                        break;
                    case "OPER":
                        kvit.OPER = bc.Text;
                        break;
                    case "TEL_OPER":
                        kvit.TEL_OPER = bc.Text;
                        break;
                    default:
                        break;
                }//switch
            }//foreach
            // One save persists the INNOR and KPPOR values that the switch wrote into user
            // settings.
            Common.Properties.Settings.Default.Save();
            // Сериализуем
            XmlFactory xf = new XmlFactory();
            byte[] result = xf.Serialize(kvit, "");
            xf.CheckXSD(result);
            return result;
        }

        /// <summary>
        /// Forwards page manager progress text to the status bar as a normal (ID 0) message.
        /// </summary>
        private void Pmanager_OnStatus(object sender, string Status)
        {
            SetAnketaStatus(Status, 0);
        }

        //Формирование файла протокола контроля, который отличается от стандартного json-отчета добавлением блока контроля в конце отчета. 
        void v_SaveCheckProtocol(object sender, EventArgs e) {
            try { 
                //Выгружем из MetaBaseControl отчета плоский список, чтобы работать с ним вместе с json-ом из mapping-инфы по форме от ЦБ. 
                List<BaseControl> reportFlat = new List<BaseControl>();
                // The flat list is built in the order produced by GetAllChildrenReport, so
                // ProcessReport sees each container before its contents.
                GetAllChildrenReport(Report.Children, reportFlat);
                // GetTempFileName creates an empty .tmp file and returns its full path;
                // ChangeExtension turns it into a .pdf path, and Path.Combine returns that
                // absolute path unchanged, so the PDF is written next to the .tmp file in the temp
                // folder.
                String tempPath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetTempFileName(), "pdf"));
                String text = ProtoValidator.ProcessReport(reportFlat);
                //Экспортируем выгруженный при проверке текст в PDF через класс Printing, и выдаем пользоватею результат в PDF через  возможности printingSystem.
                PrintingSystem printingSystem = new PrintingSystem();
                DevExpress.XtraPrintingLinks.CompositeLink link = new DevExpress.XtraPrintingLinks.CompositeLink(printingSystem);

                link.Landscape = false;
                link.PaperKind = System.Drawing.Printing.PaperKind.A4;
                // A fixed-width font keeps the characters of the protocol text in aligned columns
                // on the A4 portrait page.
                link.Links.Add(new TextLink(text, "Courier New", 11f));
                link.CreateDocument();
                printingSystem.ExportToPdf(tempPath);
                // Opens the PDF with the shell's associated viewer; if none is registered, the
                // exception goes to the catch below.
                Process process = new Process();
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = tempPath;
                process.Start();
            } catch (Exception err) {
                ErrorHelper.Show(err);
            }
        }
        
        //Рекурсивно выгружает из MetaBaseControl отчета плоский список
        private void GetAllChildrenReport(List<BaseControl> report_children, List<BaseControl> list)
        {
            // Pre-order walk: every control is added before its descendants. Pages, grid pages,
            // meta controls and added pages recurse into Children, a MetaGrid into its tables, and
            // a Grid adds its columns, then all rows, then each row's cells. For a GridAddedRow
            // only its columns are added, not its data rows.
            foreach (BaseControl bc_current in report_children)
            {
                list.Add(bc_current); 
                if ((bc_current is Page) || (bc_current is GridPage) || (bc_current is MetaConrol) || (bc_current is GridAddedPage))
                    GetAllChildrenReport(bc_current.Children, list);
                if (bc_current is MetaGrid)
                    GetAllChildrenReport((bc_current as MetaGrid).Tables.ToList<BaseControl>(), list);
                if (bc_current is Grid)
                {   
                    GetAllChildrenReport((bc_current as Grid).Columns.ToList<BaseControl>(), list);
                    GetAllChildrenReport((bc_current as Grid).Rows.ToList<BaseControl>(), list);
                    foreach (GridRow row in (bc_current as Grid).Rows)
                        GetAllChildrenReport(row.Cells.ToList<BaseControl>(), list);
                }
                if (bc_current is GridAddedRow)
                {   
                    GetAllChildrenReport((bc_current as GridAddedRow).Columns.ToList<BaseControl>(), list);
                }
            }
        }

        /// <summary>
        /// Saves only the current page as an .xtdd file, after showing the first page error with a
        /// chance to stop. Because it sets EditorSave and Report_FileName to this file, a later
        /// v_Save writes the whole report silently to the same path.
        /// </summary>
        void v_SaveSection(object sender, EventArgs e)
        {
            EditorModel model = sender as EditorModel;
            if (model.CurrentPage != null)
            {
                List<CustomErrorInfo> current_list = GetError(model.CurrentPage);

                if (current_list != null && current_list.Count > 0)
                    if (MessageBox.Show(current_list[0].ToString() + Environment.NewLine + "Все равно продолжить?", "Ошибки!", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No) return;

                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "(*.xtdd)|*.xtdd";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        File.WriteAllText(dialog.FileName, SerializeReport(model.CurrentPage));
                        Report.EditorSave = true;
                        window.SaveButton.Enabled = false;
                        Report_FileName = dialog.FileName;
                    }
                    catch (Exception err)
                    {
                        ErrorHelper.Show(err);
                    }
                }
            }
        }

        //Загрузить таблицу из XML
        void v_LoadTableOTKAZ(object sender, EventArgs e)
        {
            // Clears the sixth child of the report before the page check, so the report must have
            // at least six children even when no page is selected.
            EditorModel model = sender as EditorModel;
            model.Report.Children[5].EditValue = "";
            if (model.CurrentPage == null) return;
            OpenFileDialog open = new OpenFileDialog();
            open.DefaultExt = @"XML";
            open.Title = "Загрузить уведомление ЭС из файла";
            open.Filter = @"Файл таблиц(*.xml)|*.xml|Все файлы(*.*)|*.*";
            if (open.ShowDialog() != DialogResult.OK) return;
            // Keeps everything before the first dot of the full path, e.g.
            // "C:\in\CB_ES550P_12345678_001.xml" gives "C:\in\CB_ES550P_12345678_001"; a dot in a
            // folder name cuts earlier.
            _fileName550P = open.FileName.Split('.')[0];
            {
                try
                {
                    ImportXMLTableOTKAZ(model.CurrentPage, open.FileName);
                    MessageBox.Show("Загрузка успешно завершена", "Загрузка таблицы из XML файла", 
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Takes the first three characters of the last underscore-separated part of
                    // the name, e.g. "CB_ES550P_12345678_001" gives "001". A last part shorter
                    // than three characters throws here, after the tables are already loaded, and
                    // the failure message is shown.
                    string[] parts = Path.GetFileNameWithoutExtension(open.FileName).Split('_');
                    Report.endOfNameCB_ES550P = parts[parts.GetUpperBound(0)].Substring(0, 3);
                    SetAnketaStatus("Загрузка таблиц текущего листа завершена", 0);
                }
                catch (XmlException xmle)
                {
                    MessageBox.Show("Сбой загрузки\n" + xmle.Message, "Загрузка таблицы из XML файла",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Сбой загрузки\n" + ex.Message, "Загрузка таблицы из XML файла",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Only files whose extension is ".csv" in any letter case are imported; any other choice
        /// is ignored without a message. The sender must be an EditorModel.
        /// </summary>
        void v_LoadTablesCSV(object sender, EventArgs e)
        {
            EditorModel model = sender as EditorModel;
            if (model.CurrentPage == null) return;
            OpenFileDialog open = new OpenFileDialog();
            open.DefaultExt = @"csv";
            open.Title = "Загрузка таблиц страницы из файла";
            open.Filter = @"Файл таблиц(*.csv)|*.csv";
            if (open.ShowDialog() != DialogResult.OK) return;
            string ext = Path.GetExtension(open.FileName).ToLower();
            if (ext == ".csv")
            {
                try
                {
                    ImportTablesCSV(model.CurrentPage, open.FileName);
                    MessageBox.Show("Загрузка таблиц успешно завершена", "Загрузка таблиц страницы из CSV файла", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Import failures are shown rather than thrown, and the completion status
                    // below is set in both cases.
                    MessageBox.Show("Сбой загрузки\n"+ex.Message, "Загрузка таблиц страницы из CSV файла", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                SetAnketaStatus("Загрузка таблиц текущего листа завершена", 0);
            }
        }

        /// <summary>
        /// Writes every non-empty table of the current page to a CSV file in the format
        /// ImportTablesCSV reads back; the status line is set even after a failure.
        /// </summary>
        void v_SaveTablesCSV(object sender, EventArgs e)
        {
            EditorModel model = sender as EditorModel;
            if (model.CurrentPage == null) return;
            SaveFileDialog save = new SaveFileDialog();
            save.DefaultExt = @"csv";
            save.Title = "Выгрузка таблиц страницы в CSV файл";
            save.Filter = @"Файл таблиц(*.csv)|*.csv";
            if (save.ShowDialog() != DialogResult.OK) return;
            try
            {
                ExportTablesCSV(model.CurrentPage, save.FileName);
                MessageBox.Show("Выгрузка успешно завершена в файл\n" + save.FileName, "Выгрузка таблиц страницы в CSV файл", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Сбой выгрузки\n" + ex.Message, "Выгрузка таблиц страницы в CSV файл", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            SetAnketaStatus("Выгрузка таблиц текущего листа завершена", 0);
        }

        /// <summary>
        /// Reads a previously saved section file into the current page of the sender's model, which
        /// must be an EditorModel with a current page.
        /// </summary>
        void v_LoadSection(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "(*.xtdd)|*.xtdd";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {

                    EditorViewSerializer serializer = new EditorViewSerializer();
                    // The serializer configuration is a static field, so it must be set from the
                    // current report before Deserialize runs.
                    EditorViewSerializer.config = Report.SerialaizerConfig;
                    Page page = (sender as EditorModel).CurrentPage;
                    serializer.Deserialize(dialog.FileName, page);
                    pmanager.RefreshPage(page);
                    //
                    ReportUtils.DoAction(page.Children, (x) =>
                    {
                        if (x is Page)
                        {
                            pmanager.DisposePage(x as Page);
                        }
                    });
                    //
                    Report.EditorSave = true;
                }
                catch (Exception ex)
                {
                    ErrorHelper.Show(ex);
                }
            }
        }

        /// <summary>
        /// Replaces the current report with one read from file. The old report is torn down first:
        /// shared dictionaries cleared, pages and children removed, handlers reset, tree and
        /// current page cleared, menus reinitialised and dependant controls reset, and then Report
        /// is set to null. If Deserialize returns null, Report stays null and the window stays
        /// empty, so callers test Report afterwards.
        /// </summary>
        void LoadFile(string file)
        {
            if (Report != null)
            {
                //очищаем словарь всех объектов
                Utils.Utils.dctWorkbook.Clear();

                foreach (BaseControl bs in ReportUtils.ReportPages)
                {
                    bs.Remove();
                }

                for (int i = 0; i < Report.Children.Count; i++) Report.Children[i].Remove();
                //чистим сетки зависимостей и информацию об объекте Data для Grid-a, нужно для обнуления обработчиков связанных с загрузкой анкет
                Report.InitSouceMetaControlHandler();
                Report.MetaData.Dictionarys.Clear();
                Report.Children.Clear();
                //чистим дерево на форме
                this.View.tlControls.ClearNodes();
                //чистим коллекцию страниц
                ReportUtils.ReportPages.Clear();
                //чистим активную страницу
                window.DisposeCurrentPage();
                //чиним кнопки и меню
                window.ReInit();
                //чистим сетку зависимых элементов
                dependantControls.Init(Report);
                Report.Remove();
                Report = null;
            }

            //создаем сериалайзер
            EditorViewSerializer serializer = new EditorViewSerializer();
            // The serializer receives this mediator along with the path.
            Report = serializer.Deserialize(file, this);

            if (Report != null)
            {
                // A new printer is bound to the new report; ReportChange is cleared so that
                // loading does not count as an edit.
                printer = new Printing(this);
                ReportUtils.ReportPages = ReportUtils.GetAllPages(Report);
                Report.ReportChange = false;
                //имя отчета в заголовок окна
                Editor_Title();
                //починить Меню
                window.ReInit();
                window.SaveButton.Enabled = false;
                this.View.Report = Report;
                // From here on, every report change enables or disables the Save button through
                // v_Report_Change.
                Report.Report_Change += new EventHandler(v_Report_Change);
                Report_FileName = file;
                RefreshFilePanelVisibility();
                pmanager.ReInit();
                //Лениво создаем страницы
                foreach (BaseControl bc_cur in ReportUtils.ReportPages)
                {
                    if (bc_cur.IsMandatoryToFill || ((bc_cur as Page).IsVisible))
                    {
                        pmanager.GeneratePage(bc_cur as Page);
                        SetAnketaStatus("Создание страницы: " + bc_cur.Name, 0);
                    }
                }
                //Показываем 1-ю страницу
                window.ShowFirstPage();
                // The two table buttons for the notice form are enabled only for a report with
                // exactly this name.
                if (Report.Name == "УведомлениеОПринятииНепринятииЭС")
                {
                    window.LoadTableOTKAZButton.Enabled = true;
                    window.SaveConvertedTableOTKAZButton.Enabled = true;
                }
            }
            // Forces a full collection and waits for finalizers once the old report and its views
            // are no longer referenced.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        void v_NetworkSettings(object sender, EventArgs e)
        {
            ProxyServerDialog d = new ProxyServerDialog();
            d.ShowDialog();
        }

        /// <summary>
        /// No extra processing is done here when a control is added in the editor.
        /// </summary>
        public override void PostProcessingControlAdd(BaseControl control)
        {
        }

        /// <summary>
        /// Path of the file the report was last loaded from or saved to; an empty string makes
        /// v_Save fall back to the models folder.
        /// </summary>
        public string Report_FileName
        {
            get { return _report_filename; }
            set { _report_filename = value; }
        }

        /// <summary>
        /// Modal about box; the result is not used.
        /// </summary>
        void v_AboutProgram(object sender, EventArgs e)
        {
            AboutProgram form = new AboutProgram();
            form.ShowDialog();
        }

        void v_HelpForm(object sender, EventArgs e)
        {
            HelpForm form = new HelpForm();
            form.ShowDialog();
        }

        /// <summary>
        /// Creates a report from the model chosen in the dialog. The model XML is read through
        /// FormSerializer, switched to editor mode and given the chosen version number. Handlers,
        /// dependant controls and default values are initialised before the report becomes current,
        /// and Report_FileName is cleared so that it has no file yet. A null model returns without
        /// touching the current report.
        /// </summary>
        void v_CreateNew(object sender, EventArgs e)
        {
            {
                SelectModelFormDialog sd=new SelectModelFormDialog();
                if (DialogResult.OK == sd.ShowDialog())
                {
                    Report report;
                    using (XmlTextReader reader = new XmlTextReader(sd.SelectedModelFullPath))
                    {
                        report = new FormSerializer().Deserialize(reader, true);
                    }
                    if (report != null)
                    {
                        //очищаем словарь всех объектов
                        Utils.Utils.dctWorkbook.Clear();
                        
                        // The shared page list is rebuilt from the new report before it becomes
                        // current.
                        ReportUtils.ReportPages = ReportUtils.GetAllPages(report);
                        report.RunMode = ViewType.Editor;
                        //Присваем свойству Report.ModelVersionNumber значение выбранное в диалоге пользователем 
                        report.ModelVersionNumber = sd.SelectedModelVersionNumber;
                    }
                    else return;
                    report.InitSouceMetaControlHandler();
                    dependantControls.Init(report);
                    report.InitialDefaultValues();
                    printer = new Printing(this);
                    window.ReInit();
                    report.ReportChange = false;
                    Report = report;
                    this.View.Report = report;
                    Report.Report_Change += new EventHandler(v_Report_Change);
                    window.ShowFirstPage();
                    Editor_Title();
                    window.SaveButton.Enabled = false;
                    window.ValidateButton.Enabled = true;
                    Report_FileName = "";
                    if (report.Name == "УведомлениеОПринятииНепринятииЭС")
                    {
                        window.LoadTableOTKAZButton.Enabled = true;
                        window.SaveConvertedTableOTKAZButton.Enabled = true;
                    }
                    RefreshFilePanelVisibility();
                }
            }
        }

        /// <summary>
        /// Appends the report caption to the window's title, e.g. title "Editor" and caption "Form
        /// A" give "Editor - Form A"; does nothing without a report.
        /// </summary>
        private void Editor_Title()
        {
            if (Report != null)
            {
                window.Title = window.title + @" - " + Report.Caption;
            }
        }

        void v_AttachFile(object sender, EventArgs e)
        {
            // The allowed list repeats the dialog filter, because a typed file name can get past
            // the filter; the extension is compared in lower case.
            string[] allowedExtensions = new string[] {
                ".txt",
                ".doc",".docx",
                ".xls",".xlsx",
                ".pdf",
                ".tif",".tiff",".png",".jpg",".jpeg",".bmp",".gif",
                ".avi",".mp4",".wmv",
                ".mp3",".wma",".wav",
                };
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Прикрепить файл";
            ofd.Filter = "Все документы | *.txt;*.doc;*.docx;*.xls;*.xlsx;*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.avi;*.mp4;*.wmv;*.mp3;*.wma;*.wav; " +
                         "|Документы WORD |*.doc;*.docx;" +
                         "|Листы Excel |*.xls;*.xlsx;" +
                         "|Изображения | *.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp;*.gif;" +
                         "|Документы PDF | *.pdf;" +
                         "|Видео/аудио | *.avi;*.mp4;*.wmv;*.mp3;*.wma;*.wav;";
            if (DialogResult.OK == ofd.ShowDialog())
            {
                var check=from item in allowedExtensions where item==Path.GetExtension(ofd.FileName.ToLower()) select ofd.FileName;
                if (check.Count () == 0)
                {
                    MessageBox.Show("Файлы с подобным расширением прикреплять не разрешается\n" + ofd.FileName, "Прикрепление файлов к отчету", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                String newFileName = Path.GetFileName(ofd.FileName);
                // Only the name without folders counts, and names over 100 characters are refused.
                if (newFileName.Length > 100)
                {
                    MessageBox.Show("Разрешенная длина имени файла отчета НЕ БОЛЕЕ 100 символов\nПожалуйста переименуйте файл или выберите другой", "Ошибка длины имени файла отчета", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                //Проверяем не прикреплен ли файл уже
                bool skip = false;
                // Names are compared exactly, with case, so "A.pdf" and "a.pdf" can both be
                // attached.
                for (int i = 0; i < Report.File.Count; i++)
                {
                    if (Report.File[i].Name == newFileName)
                    {
                        skip = true;
                        MessageBox.Show("Файл с именем\n"+newFileName+"\nуже добавлен");
                    }
                }
                if (!skip)
                {
                    if (!string.IsNullOrEmpty(ofd.FileName))
                    {
                        try
                        {
                            byte[] attach_data;
                            using (FileStream fs = new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read))
                            {
                                attach_data = new byte[fs.Length];
                                fs.Read(attach_data, 0, Convert.ToInt32(fs.Length));
                            }
                            // The whole file is held in memory and stored as Base64 with a line
                            // break after every 76 characters; the attachment counts as a report
                            // change.
                            String base64 = Convert.ToBase64String(attach_data, Base64FormattingOptions.InsertLineBreaks);
                            Report.File.Add(new FileList(newFileName, base64, "File"));    //Имя + содержимое
                            RefreshFileList();
                            Report.ReportChange = true;
                        }
                        catch (IOException ioe)
                        {
                            MessageBox.Show("Ошибка: "+ioe.Message, "Прикрепление файлов", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from Report.File in order, which keeps list index and attachment index
        /// equal for the open, save and delete handlers. With attachments the file panel is shown;
        /// a splitter position of 1 stands for the collapsed state and is widened to 80. Without
        /// attachments the panel is hidden and collapsed again.
        /// </summary>
        void RefreshFileList()
        {
            lv.Items.Clear();
            if (Report.File.Count > 0)
            {
                window.PanelFile.Visible = true;
                if (window.splitterControl.SplitterPosition == 1) window.splitterControl.SplitterPosition = 80;
                window.splitterControl.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.None;
                foreach (FileList item in Report.File)
                {
                    ListViewItem li = new ListViewItem(new string[] { "" } );
                    li.SubItems[0].Text = item.Name;
                    li.ToolTipText = item.Name;
                    li.ImageIndex = 0;
                    lv.Items.Add(li);
                }

                lv.Dock = DockStyle.Left;
                lv.Width = 1050;
                window.PanelFile.Controls.Add(lv);
            }
            else
            {
                window.PanelFile.Visible = false;
                window.splitterControl.SplitterPosition = 1;
                window.splitterControl.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.Panel1;
            }
        }

        /// <summary>
        /// A right click on an item selects it and shows a new Open / Save as / Delete menu; clicks
        /// on empty space do nothing.
        /// </summary>
        void lv_MouseClick(object sender, MouseEventArgs e)
        {
            ListView obj = sender as ListView;
            if (e.Button == MouseButtons.Right)
            {
                var item = obj.GetItemAt(e.X, e.Y);
                if (item != null)
                {
                    item.Selected = true;
                    //
                    ContextMenu cm = new ContextMenu();

                    MenuItem menuOpen = new MenuItem("Открыть");
                    menuOpen.Click += new EventHandler(menu_open_Click);

                    MenuItem menuSave = new MenuItem("Сохранить как");
                    menuSave.Click += new EventHandler(menu_save_Click);

                    MenuItem menuDelete = new MenuItem("Удалить");
                    menuDelete.Click += new EventHandler(menu_delete_Click);
                    //
                    cm.MenuItems.Add(menuOpen);
                    cm.MenuItems.Add(menuSave);
                    cm.MenuItems.Add(menuDelete);
                    cm.Show(obj, e.Location);
                }
            }
        }

        void lv_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            SaveOpen_File();
        }

        /// <summary>
        /// Works only with exactly one selection. The attachment is decoded from Base64 into a
        /// "temp" folder under the application path, replacing any file of that name, and opened
        /// with the shell's associated program.
        /// </summary>
        private void SaveOpen_File()
        {
            if (lv.SelectedItems.Count == 1)
            {
                if (Report.File[lv.SelectedItems[0].Index].Data != null)
                {
                    string tempPath = System.IO.Path.Combine(Config.GetAppPath(), "temp");
                    if (!System.IO.Directory.Exists(tempPath))
                        System.IO.Directory.CreateDirectory(tempPath);
                    try
                    {
                        // The list index is used directly as the Report.File index, which relies
                        // on RefreshFileList having built the list in the same order.
                        string FileName = GetAttachmentPath(tempPath, Report.File[lv.SelectedItems[0].Index].Name);
                        byte[] byteArray = System.Convert.FromBase64String(Report.File[lv.SelectedItems[0].Index].Data);
                        FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                        fs.Write(byteArray, 0, byteArray.Length);
                        fs.Close();
                        Process p = new Process();
                        p.StartInfo.FileName = FileName;
                        p.StartInfo.UseShellExecute = true;
                        p.Start();
                    }
                    catch (Exception ex)
                    {
                        ErrorHelper.Show(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes every selected attachment into the chosen folder, replacing files of the same
        /// name. The first failing file shows its error and stops the rest, and the success message
        /// appears only when all of them are written.
        /// </summary>
        void menu_save_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.Description = "Выберите каталог для выгрузки выбранных файлов";
            if (DialogResult.OK == fbd.ShowDialog())
            {
                foreach (ListViewItem item in lv.SelectedItems)
                {
                    string fname = item.Text;
                    FileList sf = Report.File.Where(n => n.Name == fname).SingleOrDefault();
                    if (sf.Data != null)
                    {
                        try
                        {
                            byte[] byteArray = System.Convert.FromBase64String(sf.Data);
                            FileStream fs = new FileStream(GetAttachmentPath(fbd.SelectedPath, fname), FileMode.Create, FileAccess.Write, FileShare.None);
                            fs.Write(byteArray, 0, byteArray.Length);
                            fs.Close();
                        }
                        catch (Exception ex)
                        {
                            ErrorHelper.Show(ex);
                            return;
                        }
                    }
                }
                MessageBox.Show("Файлы выгружены успешно в каталог\n" + fbd.SelectedPath, "Выгрузка прикреплённых файлов", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        //Путь к прикреплённому файлу внутри указанного каталога
        private static string GetAttachmentPath(string folder, string name)
        {
            // The folder is normalised to end with exactly one separator, e.g. "C:\tmp" and
            // "C:\tmp\" both give "C:\tmp\".
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves "..", so a name such as "..\x.txt" under "C:\tmp\" resolves to
            // "C:\x.txt".
            string full = Path.GetFullPath(Path.Combine(baseFull, name));
            // The result must be strictly longer than the folder and start with it, ignoring case:
            // "C:\tmp\a.txt" passes, while "C:\x.txt" or an empty name, which resolves to the
            // folder itself, throws IOException.
            if (full.Length <= baseFull.Length || !full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Недопустимое имя прикреплённого файла: " + name);
            return full;
        }

        /// <summary>
        /// Deletes only when exactly one item is selected, but the list is rebuilt in every case.
        /// </summary>
        void menu_delete_Click(object sender, EventArgs e)
        {
            if (lv.SelectedItems.Count == 1)
            {
                Report.File.RemoveAt(lv.SelectedItems[0].Index);
                Report.ReportChange = true;
            }
            RefreshFileList();
        }

        void menu_open_Click(object sender, EventArgs e)
        {
            if (lv.SelectedItems.Count == 1)
            {
                SaveOpen_File();
            }
        }

        /// <summary>
        /// The Save button mirrors the report's changed flag on each change event.
        /// </summary>
        void v_Report_Change(object sender, EventArgs e)
        {
            window.SaveButton.Enabled = Report.ReportChange;
        }

        /// <summary>
        /// Shows the organization dialog; an OK result triggers nothing more here.
        /// </summary>
        void v_OrganizationData(object sender, EventArgs e)
        {
            Organization form = new Organization();
            if (form.ShowDialog()==DialogResult.OK)
            {

            }
        }

        /// <summary>
        /// Returns null when no report is loaded, otherwise the errors stored for this report's
        /// guid and the given page. The save and send handlers pass null, and only v_Save passes
        /// SavingInProgress as true.
        /// </summary>
        private List<CustomErrorInfo> GetError(Page page, bool SavingInProgress = false)
        {
            if (Report == null)
            {
                return null;
            }
            return ValidationCollection.GetError(Report.guid, page, SavingInProgress);
        }
        
        /// <summary>
        /// When no page is given and the report requires an attachment but has none, only that
        /// message is shown and no other check runs. Otherwise the first error is shown, preferring
        /// one on the requested page, and e.Page is written back with that error's page so that the
        /// caller can go to it.
        /// </summary>
        private void v_Validating(object sender, ValidatingEventArgs e)
        {
            if (Report != null)
            {
                if (Report.AttachFile && Report.AttachFileIsMandatory && Report.File.Count < 1 && e.Page == null)
                {
                    MessageBox.Show("Не прикреплён ни один файл к отчёту");
                    return;
                }
            }
            List<CustomErrorInfo> list = GetError(e.Page);
            if (list != null && list.Count > 0)
            {
                if (e.Page != null)
                {
                    var ar = list.Where(c => c.page == e.Page).ToArray();
                    if (ar != null)
                    {
                        e.Page = ar[0].page;
                        MessageBox.Show(ar[0].ToString());
                        return;
                    }
                }

                MessageBox.Show(list[0].ToString());
                e.Page = list[0].page;
            }
            else
            {
                MessageBox.Show("Проверка прошла успешно! Ошибок нет!");
            }
        }

        void v_DocumentsSubmitterOpen(object sender, EventArgs e)
        {
            SessionForm sf = new SessionForm();
            sf.Show();
        }

        /// <summary>
        /// Shows the first report error with a choice to stop, then opens a session form with the
        /// whole report serialized and encoded as UTF-8.
        /// </summary>
        void v_SendPacket(object sender, EventArgs e)
        {
            if (Report != null)
            {
                List<CustomErrorInfo> current_list = GetError(null);

                if (current_list != null && current_list.Count > 0)
                    if (MessageBox.Show(current_list[0].ToString() + Environment.NewLine + "Все равно продолжить?", "Сохранение отчета!", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No) return;

                SessionForm sf = new SessionForm(Encoding.UTF8.GetBytes(SerializeReport()));
                sf.Show();
            }
        }

        /// <summary>
        /// Packs the chosen .xtdd files into a new ZIP at the chosen path, each under its file name
        /// only, with folders dropped. The closed archive is read back and signed under the name
        /// "&lt;chosen name&gt;_Archive.zip". The signed bytes replace the file; if signing returns
        /// null, the unsigned archive stays on disk and an error is shown.
        /// </summary>
        void v_MakeArchive(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.DefaultExt = ".xtdd";
            fd.Filter = "Файлы отчета АНКЕТА (*.xtdd)|*.xtdd";
            fd.AddExtension = true;
            fd.Multiselect = true;
            fd.Title = "Формирование архива ZIP из нескольких XTDD";
            fd.DereferenceLinks = true;

            if (DialogResult.OK == fd.ShowDialog())
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = "Укажите, куда сохранить архив";
                dlg.OverwritePrompt = true;
                dlg.DefaultExt = ".zip";
                dlg.Filter = "Архивы ZIP (*.zip) | *.zip";
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;

                if (DialogResult.OK == dlg.ShowDialog())
                {
                    Stream outStream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.ReadWrite);
                    ZipFile zipFile = null;
                    try
                    {
                        // Создаём архив zip
                        zipFile = new ZipFile(outStream);
                        zipFile.BeginUpdate();
                        // Добавляем файлы
                        foreach (string xtddFilePath in fd.FileNames)
                        {
                            zipFile.Add(xtddFilePath, Path.GetFileName(xtddFilePath));
                        }
                        // CommitUpdate writes the added entries; the archive and stream are closed
                        // before the file is read back for signing.
                        zipFile.CommitUpdate();
                        zipFile.Close();
                        outStream.Close();

                        //Подписываем zip-файл
                        byte[] zipBytes = File.ReadAllBytes(dlg.FileName);
                        ElectroSignatureEngine signer = new ElectroSignatureEngine();
                        string xtddFilename = Path.GetFileNameWithoutExtension(dlg.FileName);
                        byte[] signedZipBytes = signer.SignArchive(xtddFilename+"_Archive.zip", zipBytes);

                        if (signedZipBytes != null)
                        {
                         
                            File.WriteAllBytes(dlg.FileName, signedZipBytes);
                            MessageBox.Show(string.Format("Пакет '{0}' сохранен успешно.", xtddFilename));
                        }
                        else
                        {
                            MessageBox.Show(string.Format("Произошла ошибка при сохранении пакета '{0}'.", xtddFilename), "Формирование подписанного ZIP архива для отправки", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Ошибка формирования архива: {0}",ex.Message),"Формирование архива отчетов",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        /// <summary>
        /// Saves the report as a signed ZIP, with the inner entry named after the chosen file, e.g.
        /// "pack.zip" holds "pack.xtdd". If the first signature engine throws
        /// InvalidOperationException, the report is serialized again and signed with the Ionic
        /// engine. Any other error is shown by ErrorHelper.
        /// </summary>
        void v_SavePacketAs(object sender, EventArgs e)
        {
            if (Report != null)
            {
                List<CustomErrorInfo> current_list = GetError(null);

                if (current_list != null && current_list.Count > 0)
                    if (MessageBox.Show(current_list[0].ToString() + Environment.NewLine + "Все равно продолжить?", "Формирование подписанного ZIP архива для отправки", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No) return;

                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "(*.zip)|*.zip";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(SerializeReport());
                        if (bytes != null)
                        {
                            // The engine's parent form is static and is set before each use, so
                            // that its dialogs open over this window.
                            torbetra.ElectroSignature.ElectroSignatureEngine.ParentForm = this.View as Form;
                            ElectroSignatureEngine signer = new ElectroSignatureEngine();
                            string xtddFilename = Path.GetFileNameWithoutExtension(dialog.FileName);
                            byte[] signedZipBytes = signer.Sign(xtddFilename + ".xtdd", bytes);

                            if (signedZipBytes != null)
                            {
                                File.WriteAllBytes(dialog.FileName, signedZipBytes);
                                MessageBox.Show(string.Format("Пакет '{0}' сохранен успешно.", xtddFilename));
                            }
                            else
                            {
                                MessageBox.Show(string.Format("Произошла ошибка при сохранении пакета '{0}'.", xtddFilename), "Формирование подписанного ZIP архива для отправки", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(SerializeReport());
                        if (bytes != null)
                        {
                            torbetra.ElectroSignature.ElectroSignatureEngineIonic.ParentForm = this.View as Form;
                            ElectroSignatureEngineIonic signer = new ElectroSignatureEngineIonic();
                            string xtddFilename = Path.GetFileNameWithoutExtension(dialog.FileName);
                            byte[] signedZipBytes = signer.Sign(xtddFilename + ".xtdd", bytes);

                            if (signedZipBytes != null)
                            {
                                File.WriteAllBytes(dialog.FileName, signedZipBytes);
                                MessageBox.Show(string.Format("Пакет '{0}' сохранен успешно.", xtddFilename));
                            }
                            else
                            {
                                MessageBox.Show(string.Format("Произошла ошибка при сохранении пакета '{0}'.", xtddFilename), "Сохранение отчета", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        ErrorHelper.Show(err);
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds a further signature to an existing package and writes it back to the same path. Any
        /// failure of the first engine, including the InvalidOperationException thrown for a null
        /// result, leads to a second attempt with the Ionic engine, whose errors are only shown.
        /// </summary>
        void v_AddSign(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "(*.zip)|*.zip|Все файлы(*.*)|*.*";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    torbetra.ElectroSignature.ElectroSignatureEngine.ParentForm = this.View as Form;
                    ElectroSignatureEngine signer = new ElectroSignatureEngine();
                    byte[] signedZipBytes = signer.AddSign(File.ReadAllBytes(dialog.FileName));

                    if (signedZipBytes == null)
                        throw (new InvalidOperationException("Невозможно добавить подпись к пакету"));

                    File.Delete(dialog.FileName);
                    File.WriteAllBytes(dialog.FileName, signedZipBytes);
                    MessageBox.Show("Подпись к сообщению успешно добавлена", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                    try
                    {
                        torbetra.ElectroSignature.ElectroSignatureEngineIonic.ParentForm = this.View as Form;
                        ElectroSignatureEngineIonic signer = new ElectroSignatureEngineIonic();
                        byte[] signedZipBytes = signer.AddSign(File.ReadAllBytes(dialog.FileName));

                        if (signedZipBytes == null)
                            throw (new Exception("Невозможно добавить подпись к пакету"));

                        File.Delete(dialog.FileName);
                        File.WriteAllBytes(dialog.FileName, signedZipBytes);
                        MessageBox.Show("Подпись к сообщению успешно добавлена", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception err)
                    {
                        MessageBox.Show(err.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts a chosen .zip file for the certificate found by a fixed subject name and writes
        /// the result, by default as "&lt;name&gt;.enc" next to the chosen folder. Cancelling
        /// either dialog stops without changes, and a certificate lookup failure is shown before
        /// anything is read.
        /// </summary>
        private void v_Encode(object sender, EventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog();
            open.Multiselect = false;
            open.CheckFileExists = true;
            open.CheckPathExists = true;
            open.ShowReadOnly = false;
            open.Title = "Укажите файл для шифрования";
            open.ReadOnlyChecked = true;
            open.Filter = "Файл пакета для шифрования | *.zip;";
            if (open.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;
            string fileName = open.FileName;
            if (fileName != null)
            {
                FileInfo fi = new FileInfo(fileName);
                SourceFileName = fi.FullName;
                SourceDocumentFolder = fi.DirectoryName;
            }
            open.Dispose();
            SaveFileDialog save = new SaveFileDialog();
            save.CheckPathExists = true;
            save.OverwritePrompt = true;
            save.Title = "Укажите каталог и имя зашифрованного файла";
            save.FileName = Path.GetFileNameWithoutExtension(SourceFileName) + ".enc";
            if (save.ShowDialog() == DialogResult.OK)
            {
                EncryptedFileName = save.FileName;
                if (EncryptedFileName != null)
                {
                    EncryptFolder = Path.GetDirectoryName(EncryptedFileName);
                }
            }
            else
            {
                return;
            }
            try
            {
                // GetCertificate must run first: besides returning the certificate, it fills
                // certColl, which is the collection EncryptMsg uses.
                cert = GetCertificate("БАНК РОССИИ");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message, "Процедура шифрования файла", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            byte[] message = File.ReadAllBytes(SourceFileName);
            byte[] bufferCipher = EncryptMsg(message, certColl, SourceFileName);
            MemoryStream stream = new MemoryStream(bufferCipher);
            try
            {
                using (FileStream fs = new FileStream(EncryptedFileName, FileMode.Create, FileAccess.Write))
                {
                    stream.WriteTo(fs);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message, "Процедура шифрования файла", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("Файл успешно зашифрован и сохранён в\n" + EncryptedFileName, "Процедура шифрования файла", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Wraps the message in CMS enveloped data for every certificate in the collection, each
        /// recipient identified by issuer and serial number, and returns the encoded message. The
        /// FileName argument is not read.
        /// </summary>
        private static byte[] EncryptMsg(byte[]
          msg, X509Certificate2Collection recipientCerts, string FileName)
        {
            ContentInfo contentInfo =
              new ContentInfo(msg);
            EnvelopedCms envelopedCms =
              new EnvelopedCms(contentInfo);

            CmsRecipientCollection recipients =
              new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, recipientCerts);

            envelopedCms.Encrypt(recipients);

            return envelopedCms.Encode();
        }

        /// <summary>
        /// Looks in the current user's personal store and requires exactly one certificate whose
        /// subject contains the given name; expired certificates also count, because validOnly is
        /// false. Zero or several matches throw. The matches are also left in certColl.
        /// </summary>
        X509Certificate2 GetCertificate(string signerName)
        {
            X509Store recipientStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            recipientStore.Open(OpenFlags.OpenExistingOnly);

            certColl = recipientStore.Certificates.Find(X509FindType.FindBySubjectName, signerName, false);

            if (certColl.Count == 0)
            {
                throw new Exception("Сертификат получателя не найден.");
            }
            if (certColl.Count > 1)
            {
                throw new Exception("Найдено больше одного сертификата получателя.");
            }

            X509Certificate2 cert = certColl[0];

            recipientStore.Close();

            return cert;
        }

        /// <summary>
        /// Loads a report chosen by the user. The loaded report is marked as editor-saved only when
        /// loading produced one, so a later v_Save writes back to the same path without a dialog.
        /// </summary>
        void v_LoadFile(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "(*.xtdd)|*.xtdd";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    SetAnketaStatus("Идёт загрузка файла отчета " + dialog.FileName, 0);
                    LoadFile(dialog.FileName);
                    if (Report != null)
                    {
                        Report.EditorSave = true;
                        SetAnketaStatus("Загрузка успешно завершена", 0);
                    }
                }
                catch (Exception ex)
                {
                    ErrorHelper.Show(ex);
                    // Status ID 1 is used for this failed load; the other calls pass 0.
                    SetAnketaStatus("Ошибка загрузки анкеты", 1);
                }
            }
        }

        /// <summary>
        /// Requires a loaded report. The attach button and file panel follow the report's
        /// AttachFile flag; when it is off, the panel is hidden and the splitter collapsed to 1.
        /// </summary>
        private void RefreshFilePanelVisibility()
        {
            if (Report.AttachFile)
            {
                window.AttachFileButton.Visibility = DevExpress.XtraBars.BarItemVisibility.Always;
                RefreshFileList();
            }
            else
            {
                window.AttachFileButton.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
                window.PanelFile.Visible = false;
                window.splitterControl.SplitterPosition = 1;
                window.splitterControl.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.Panel1;
            }
        }

        /// <summary>
        /// Updates form models from the web; a WebException marks the title with a network error
        /// and opens the proxy settings.
        /// </summary>
        void v_OpenModels(object sender, EventArgs e)
        {
            try
            {
                AnketFormUpdaterFromWeb.Update();
                EditorApp.MainView.SetTitle();
            }
            catch (System.Net.WebException)
            {
                EditorApp.MainView.SetTitleNetworkError();
                DialogHelper.ShowProxyConfigDialog();
            }
            catch (Exception ex)
            {
                ErrorHelper.Show(ex);
            }
        }

        /// <summary>
        /// Always asks for a path, after showing the first report error with a chance to stop. On
        /// success the report is marked saved at that path and unchanged.
        /// </summary>
        void v_SaveAs(object sender, EventArgs e)
        {
            if (Report != null)
            {
                List<CustomErrorInfo> current_list = GetError(null);

                if (current_list != null && current_list.Count > 0)
                    if (MessageBox.Show(current_list[0].ToString() + Environment.NewLine + "Все равно продолжить?", "Обнаружены ошибки!", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No) return;

                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "(*.xtdd)|*.xtdd";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        File.WriteAllText(dialog.FileName, SerializeReport());
                        Report.EditorSave = true;
                        window.SaveButton.Enabled = false;
                        Report_FileName = dialog.FileName;
                        Report.ReportChange = false;
                    }
                    catch (Exception err)
                    {
                        ErrorHelper.Show(err);
                    }
                }
            }
            else
                MessageBox.Show("Невозможно сохранить пустой отчет");
        }

        /// <summary>
        /// Validates with SavingInProgress set, then writes without a dialog if the report was
        /// already saved or loaded by the editor. The target is Report_FileName, or
        /// "&lt;Report.Name&gt;.aff" in the models folder when that is empty. That silent write is
        /// outside any try block, so its errors go back to the event's caller. Otherwise a save
        /// dialog is shown as in v_SaveAs.
        /// </summary>
        void v_Save(object sender, EventArgs e)
        {
            //проверка
            if (Report != null)
            {
                List<CustomErrorInfo> current_list = GetError(null,true);
                if (current_list != null && current_list.Count > 0)
                {
                    if (MessageBox.Show(current_list[0].ToString() + Environment.NewLine + "Все равно продолжить?", "Обнаружены ошибки при проверке!", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No) return;
                }
                String fName = String.Empty;
                if (Report.EditorSave)
                {
                    if (Report_FileName.Length > 0)
                    {
                        fName = Report_FileName;
                    }
                    else
                    {
                        fName = Path.Combine(AppGlobal.Instance.Config.ModelsPath, Report.Name + ".aff");
                    }

                    File.WriteAllText(fName, SerializeReport());
                    window.SaveButton.Enabled = false;
                    Report.ReportChange = false;
                }
                else
                {
                    SaveFileDialog dialog = new SaveFileDialog();
                    dialog.Filter = "(*.xtdd)|*.xtdd";
                    dialog.Title = "Сохранение отчёта в файл";
                    if (!String.IsNullOrEmpty(fName))
                    {
                        dialog.FileName = fName;
                        dialog.AddExtension = true;
                    }
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            File.WriteAllText(dialog.FileName, SerializeReport());
                            Report.EditorSave = true;
                            window.SaveButton.Enabled = false;
                            Report_FileName = dialog.FileName;
                            Report.ReportChange = false;
                        }
                        catch (Exception err)
                        {
                            ErrorHelper.Show(err);
                        }
                    }
                }
            }
            else
                MessageBox.Show("Невозможно сохранить пустой отчет");
        }

        private void Sfd_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// The export handlers create the printer on demand if no report has been loaded or created
        /// yet, and show export errors with ErrorHelper.
        /// </summary>
        void v_ExportToRtf(object sender, EventArgs e)
        {
            try
            {
                if (printer == null)
                {
                    printer = new Printing(this);
                }
                printer.Export(ExportEnum.Rtf, "rtf");
            }
            catch (Exception err)
            {
                ErrorHelper.Show(err);
            }
        }
        
        void v_ExportToExcel(object sender, EventArgs e)
        {
            try
            {
                if (printer == null)
                {
                    printer = new Printing(this);
                }
                printer.Export(ExportEnum.Excel, "xls");
            }
            catch (Exception err)
            {
                ErrorHelper.Show(err);
            }
        }

        void v_ExportToPdf(object sender, EventArgs e)
        {
            try
            {
                if (printer == null)
                {
                    printer = new Printing(this);
                }
                printer.Export(ExportEnum.Pdf, "pdf");
            }
            catch (Exception err)
            {
                ErrorHelper.Show(err);
            }
            
        }

        void v_Print(object sender, EventArgs e)
        {
            try
            {
                if (printer == null)
                {
                    printer = new Printing(this);
                }
                printer.Print();

            }
            catch (Exception err)
            {
                ErrorHelper.Show(err);
            }
        }

        void v_ConvertPacket(object sender, EventArgs e)
        {
            ConvertPacket p = new ConvertPacket();
            p.ShowDialog();
        }

        /// <summary>
        /// Unlike the other export handlers, exceptions from this export are not caught here.
        /// </summary>
        void v_ExportXtddExcel(object sender, EventArgs e)
        {
            if (printer == null)
            {
                printer = new Printing(this);
            }
            printer.ExportXtddToExcel();
        }
        
        //Словарь относит имя таблицы-грида на форме к соответствующей в файле
        Dictionary<string, DataTable> listDataTable = new Dictionary<string, DataTable>();
        /// <summary>
        /// Schema validation messages from the last ImportXMLTableOTKAZ run; cleared at the start
        /// of each run.
        /// </summary>
        List<XmlSchemaException> errors = new List<XmlSchemaException>();
        /// <summary>
        /// Loads an XML refusal message into the current page. It collects the ERRORS_ES and
        /// Таблица_Ошибка grids into listDataTable, clears them, fills the status fields from the
        /// file and validates the XML against two embedded schemas. Schema errors go into the error
        /// table and throw XmlException. Otherwise each НомерЗаписи element becomes one row, and
        /// the record count and dates go into fields on the page. Uses its own local page manager
        /// instead of the field.
        /// </summary>
        void ImportXMLTableOTKAZ(Page pg, string XMLFilePath)
        {
            PageManager pmanager = new PageManager(window);
            //очищаем данные
            listDataTable.Clear();
            errors.Clear();
            //формируем списки объектов на странице
            List<BaseControl> listGrid = new List<BaseControl>();
            List<BaseControl> listElements = new List<BaseControl>();
            List<BaseControl> Items = pg.Children;
            // Both Grid and GridAddedRow controls are collected, but only a GridAddedRow yields
            // its Data; a Grid with one of these names gives null. SingleOrDefault throws if two
            // grids share a name.
            ReportUtils.GetControls(Items, ref listGrid, new List<Type>() { typeof(Grid), typeof( GridAddedRow) });
            //Загружаем данные в словарь
            listDataTable.Add("ERRORS_ES",
                              listGrid.Where(t => t.Name == "ERRORS_ES").Select(t => (t is GridAddedRow) ?
                                  (t as GridAddedRow).Data : null).SingleOrDefault());
            listDataTable.Add("Таблица_Ошибка",
                              listGrid.Where(t => t.Name == "Таблица_Ошибка").Select(t => (t is GridAddedRow) ?
                                  (t as GridAddedRow).Data : null).SingleOrDefault());
            // Both tables must be present; on the early return the dictionary keeps whatever was
            // added, including nulls.
            if (listDataTable.Values.Count(t => t != null) != 2)
            {
                MessageBox.Show("Загружаемый файл не соответствует типу отчета.\n"
                    + "На странице должно быть ДВЕ таблицы!", 
                    "Ошибка типа отчёта", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            //
            ClearTables();
            //
            List<BaseControl> list = pg.Children;
            ReportUtils.GetControls(list, ref listElements, new List<Type>
                                        {
                                          typeof(SimpleEdit)
                                        });
            //формируем объекты статусной строки
            var query = (from t in listElements
                         where (t is SimpleEdit)
                         && ((t.Name == "ES") ||
                         (t.Name == "SIZE_ES") ||
                         (t.Name == "DATE_ES") ||
                         (t.Name == "DATE_KVIT"))
                         select t as SimpleEdit).Distinct();
            // Status fields are filled before parsing: SIZE_ES gets the byte length, ES the file
            // name, and both dates get today's date at midnight, because parsing the short date
            // string drops the time.
            foreach (var q in query)
            {
                if(q.Name=="SIZE_ES")
                    q.EditValue = new FileInfo(XMLFilePath).Length;
                else if (q.Name == "ES")
                    q.EditValue = Path.GetFileName(XMLFilePath);
                else if (q.Name == "DATE_KVIT")
                    q.EditValue = DateTime.Parse(DateTime.Now.ToShortDateString());
                else if (q.Name == "DATE_ES")
                    q.EditValue = DateTime.Parse(DateTime.Now.ToShortDateString());
            }
            // Refresh so the cleared tables and new status values show even if parsing stops
            // below.
            pmanager.RefreshPage(pg);
            //Определяем формат файла - на расширение не полагаемся только на формат
            if (XMLFilePath.ToUpper().EndsWith(@".XML") == false)
            {//файл присланный пользователем не соответствует формату
                // A file without an .xml extension is not parsed. A single error row with
                // error number 1 and its text is recorded instead, and the import returns normally.
                DataTable dt = listDataTable["Таблица_Ошибка"];
                DataRow dr = dt.NewRow();
                dr["Кол1_Ошибка"] = 1;
                dr["Кол2_ОписаниеОшибки"] = string.Format(@"Неверный формат входного файла");
                dt.Rows.Add(dr);
                dt.AcceptChanges();
                return;
            }
            //
            try
            {
                {
                    // CloseInput makes each reader close its input, including the FileStream
                    // opened below when that reader is disposed.
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.CloseInput = true;
                    XmlSchemaSet xss = new XmlSchemaSet();
                    xss.Add(String.Empty, XmlReader.Create(new StringReader(torbetra.Common.Properties.Resources.data_types),settings));
                    xss.Add(String.Empty, XmlReader.Create(new StringReader(torbetra.Common.Properties.Resources.FSFM550P), settings));
                    settings.Schemas = xss;
                    settings.ValidationType = ValidationType.Schema;
                    settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                          XmlSchemaValidationFlags.ProcessSchemaLocation |
                                          XmlSchemaValidationFlags.ReportValidationWarnings |
                                          XmlSchemaValidationFlags.ProcessIdentityConstraints;
                    // With a handler attached, validation problems are collected instead of
                    // thrown, so all of them can be listed as rows.
                    settings.ValidationEventHandler += (sender, args) => { errors.Add(args.Exception); };
                    settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema;
                    
                    XDocument file;
                    // Line info is kept on the loaded document; schema errors carry their own line
                    // and position for the error rows.
                    using (XmlReader reader = XmlReader.Create(new FileStream(XMLFilePath, FileMode.Open, FileAccess.Read), settings))
                        file = XDocument.Load(reader, LoadOptions.SetLineInfo);
                    //ошибки проверки по схеме заносим в таблицу ошибок
                    if (errors.Count > 0)
                    {
                        DataTable dt_errors = listDataTable["Таблица_Ошибка"];
                        foreach (XmlSchemaException schema_error in errors)
                        {
                            DataRow dr_error = dt_errors.NewRow();
                            // Each schema error becomes one row with error number 5 and its
                            // location as the description. The XmlException then stops the import
                            // and leaves these rows visible.
                            dr_error["Кол1_Ошибка"] = 5;
                            dr_error["Кол2_ОписаниеОшибки"] = string.Format("строка {0} - позиция {1}", schema_error.LineNumber, schema_error.LinePosition);
                            dt_errors.Rows.Add(dr_error);
                            dt_errors.AcceptChanges();
                        }
                        throw new XmlException("Ошибка формата загружаемого файла");
                    }
                    // Element names are matched without a namespace, so a root element in a
                    // namespace is not found and the file is refused with IOException, which is
                    // not caught in this method.
                    var elements = from e in file.Descendants("СообщОтказ_115ФЗ") select e;
                    if (elements == null || elements.Count () == 0)
                    {
                        throw new IOException(String.Format(string.Format("Ошибка загрузки:\nФайл ({0}) ДОЛЖЕН БЫТЬ СообщОтказ_115ФЗ", XMLFilePath),
                            "Загрузка таблиц из XML файла", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    }
                    string filedate = "";
                    string users_tel = "";
                    elements = (from e in file.Descendants("ДатаСообщения") select e);
                    if (elements == null || elements.Count () == 0)
                    {
                        // A missing message date throws FormatException, handled below by
                        // resetting the page.
                        throw new FormatException(String.Format(string.Format("Ошибка загрузки:\nФайл ({0}) нет поля ДатаСообщения", XMLFilePath),
                            "Загрузка таблиц из XML файла", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    }
                    filedate = elements.First().Value ?? DateTime.Now.ToShortDateString();
                    //строки ошибок
                    elements = from e in file.Descendants("НомерЗаписи") select e;
                    if (elements != null)
                    {
                        Int32 rows_cnt = 0;
                        DataTable dt = listDataTable["ERRORS_ES"];
                        foreach (XElement element in elements)
                        {
                            DataRow dr = dt.NewRow();
                            dr["Кол1_ИдентЗаписи"] = element.Value;
                            //дефолт - перезаписывается
                            dr["Кол2_Результат"] = 0;
                            dt.Rows.Add(dr);
                            dt.AcceptChanges();
                            rows_cnt += 1;
                            SetAnketaStatus(statustext+" Таблица: "+dt.TableName+ ". Загружена запись " + rows_cnt.ToString(), 0);
                        }
                        // The SimpleEdit list is collected again from the page before the result
                        // fields are written.
                        listElements = new List<BaseControl>();
                        List<BaseControl> _Items = pg.Children;
                        ReportUtils.GetControls(_Items, ref listElements, new List<Type>
                                        {
                                         typeof(SimpleEdit)
                                        });
                        SimpleEdit edit = (SimpleEdit)listElements.Where(t => t.Name == "REZ_ES").SingleOrDefault();
                        if (edit != null)
                        {
                            edit.EditValue = rows_cnt.ToString();
                        }
                        else
                        {
                            MessageBox.Show(String.Format("Ошибка результата загрузки:\n"
                                + "На странице не найдено текстовое поле, куда писать результат загрузки.\n"
                                + "Загружено {0} строк.\n"
                                + "Если Вы знаете, куда это записать, внесите результат вручную."
                                , rows_cnt),
                                "Загрузка таблиц из XML файла", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        edit = (SimpleEdit)listElements.Where(t => t.Name == "DATE_ES").SingleOrDefault();
                        if (edit != null)
                        {
                            // The date text from the file is parsed with the current culture, and
                            // a parse failure throws FormatException to the handler below.
                            edit.EditValue = DateTime.Parse(filedate);
                        }
                        else
                        {
                            MessageBox.Show("Ошибка результата загрузки:\n"
                                + "На странице не найдено текстовое поле, куда писать ДАТУ ФОРМИРОВАНИЯ СООБЩЕНИЯ.\n"
                                + "Если Вы знаете, куда это записать, внесите результат вручную."
                                ,
                                "Загрузка таблиц из XML файла", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        edit = (SimpleEdit)listElements.Where(t => t.Name == "DATE_KVIT").SingleOrDefault();
                        if (edit != null)
                        {
                            edit.EditValue = DateTime.Parse(DateTime.Now.ToShortDateString());
                        }
                        else
                        {
                            MessageBox.Show("Ошибка результата загрузки:\n"
                                + "На странице не найдено текстовое поле, куда писать ДАТУ КВИТАНЦИИ.\n"
                                + "Если Вы знаете, куда это записать, внесите результат вручную."
                                ,
                                "Загрузка таблиц из XML файла", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        edit = (SimpleEdit)listElements.Where(t => t.Name == "TIME_KVIT").SingleOrDefault();
                        if (edit != null)
                        {
                            edit.EditValue = String.Format("{0:HH:mm:ss}", DateTime.Now);
                        }
                        else
                        {
                            MessageBox.Show("Ошибка результата загрузки:\n"
                                + "На странице не найдено текстовое поле, куда писать ВРЕМЯ КВИТАНЦИИ.\n"
                                + "Если Вы знаете, куда это записать, внесите результат вручную."
                                ,
                                "Загрузка таблиц из XML файла", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        edit = (SimpleEdit)listElements.Where(t => t.Name == "TEL_OPER").SingleOrDefault();
                        if (edit != null && String.IsNullOrEmpty(edit.Text))
                        {
                            edit.EditValue = users_tel.Trim();
                        }
                    }
                }
            }
            catch (FormatException fe)
            {
                // A FormatException sets DATE_ES to today as text and REZ_ES to 0, and empties
                // both tables. The error is shown, then thrown again to v_LoadTableOTKAZ, which
                // shows it once more.
                SimpleEdit se = query.Single(sf => sf.Name == "DATE_ES");
                if (se != null)
                {
                    se.EditValue = String.Format(@"{0:dd\/MM\/yyyy}", DateTime.Now);
                };
                se=(SimpleEdit)listElements.Where(t => t.Name == "REZ_ES").SingleOrDefault();
                if (se != null)
                {
                    se.EditValue = 0;
                }
                //обнуляем dataset-ы
                foreach (var item in listDataTable)
                {
                    // The dictionary holds the grids' own DataTables, so clearing them empties the
                    // grids.
                    item.Value.Clear();
                    item.Value.AcceptChanges();
                }
                SetAnketaStatus(string.Format("Произошел сбой при загрузке файла: {0}", XMLFilePath), 0);
                MessageBox.Show(String.Format("Произошел сбой при загрузке файла: {0}.\n{1}\n"+
                    "Рекомендуется загрузить другое сообщение,\n"+
                    "либо сформировать сообщение о непринятии.\n"+
                    "В энтом разе необходимо заполнить ВТОРУЮ таблицу на странице,\n"+
                    "где указать тип ошибки для сообщения об отказе.",
                    XMLFilePath,fe.Message), "Загрузка таблиц из XML файла", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                throw;
            }
            finally
            {
                // Runs on success and after every exception, but not on the early returns before
                // the try block.
                pmanager.RefreshPage(pg);
                
            }
        }

        /// <summary>
        /// Empties every table in listDataTable and accepts changes, so no rows remain as pending
        /// deletions; each value must be non-null.
        /// </summary>
        private void ClearTables()
        {
            foreach (var item in listDataTable)
            {
                item.Value.Clear();
                item.Value.AcceptChanges();
            }
        }

        //Обход в глубину: пути узлов XML, не прошедших проверку по схеме
        List<String> DumpInvalidNodes(XElement el)
        {
            // Needs schema info on the nodes, as added by XDocument.Validate with addSchemaInfo
            // set; without it GetSchemaInfo returns null and Validity throws. Paths list each
            // element name from the root down, e.g. "/Root/Item" or "/Root/Item/@id".
            List<String> l = new List<String>();
            if (el.GetSchemaInfo().Validity != XmlSchemaValidity.Valid)
            {
                string path = el.AncestorsAndSelf().InDocumentOrder().Aggregate("", (s, i) => s + "/" + i.Name.ToString());
                Console.WriteLine("Неверный элемент {0}", path);
                l.Add (path);
            }
            foreach (XAttribute attr in el.Attributes())
            {
                if (attr.GetSchemaInfo().Validity != XmlSchemaValidity.Valid)
                {
                    string path = attr.Parent.AncestorsAndSelf().InDocumentOrder().Aggregate("", (s, i) => s + "/" + i.Name.ToString()) + "/@" + attr.Name.ToString();
                    Console.WriteLine("Invalid Attribute {0}", path);
                    l.Add (path);
                }
            }
            foreach( XElement child in el.Elements() ) 
            {
                l.AddRange(DumpInvalidNodes (child));
            }
            return l;
        }

        /// <summary>
        /// Reader field that ImportTablesCSV assigns in its using statement; it is disposed when
        /// that import ends.
        /// </summary>
        StreamReader sr = null;
        /// <summary>
        /// Prefix for status messages, set by ImportTablesCSV and also read by ImportXMLTableOTKAZ.
        /// </summary>
        String statustext = "";

        /// <summary>
        /// Reads the format written by ExportTablesCSV. The first non-empty line names the page in
        /// its second field, e.g. "Страница;Page1". A "Таблица;&lt;name&gt;;..." line selects a
        /// grid on the page and empties it, and each following "CDATA;v1;v2" line adds one row. All
        /// other lines are ignored, including further page lines. A mismatched page name can be
        /// accepted by the user.
        /// </summary>
        void ImportTablesCSV(Page pg, string CSVFilePath)
        {
            // The CSV files are read and written in code page 1251, matching ExportTablesCSV.
            using (sr = new StreamReader(CSVFilePath, System.Text.Encoding.GetEncoding(1251)))
            {
                string s = "";
                //Первый элемент - имя страницы на которую загружаем данные
                while (!sr.EndOfStream)
                {
                    s = sr.ReadLine();
                    if (!String.IsNullOrEmpty(s))
                    {
                        // Empty fields are dropped first, so a header line with fewer than two
                        // non-empty fields throws IndexOutOfRangeException.
                        s = s.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1];
                        break;
                    }
                }
                // If the header was the last line, or no non-empty line exists at all, there are
                // no tables to load.
                if (sr.EndOfStream)
                {
                    MessageBox.Show("Достигнут конец файла, но там нет необходимой информации для загрузки!\nРекомендуется сначала выгрузить какой-нибудь лист с таблицами,\nизучить формат, а потом создавать свой или менять выгруженный.","Загрузка таблиц из CSV файла",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    return;
                }
                statustext = String.Format("Идёт загрузка таблиц на страницу ({0}) из файла: ",s) + CSVFilePath;
                SetAnketaStatus( statustext , 0);
                if (s != pg.Name)
                {
                    var res=MessageBox.Show(String.Format("Ошибка загрузки:\nИмя страницы из файла ({0}) и имя текущей страницы ({1}) не совпадают\nЯ могу попытаться загрузить в текущую страницу, но не факт, что успешно...\nЖелаете продолжить?!",s,pg.Name),"Загрузка таблиц из CSV файла",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
                    if (res == DialogResult.No) return;
                    s = pg.Name;
                }
                List<BaseControl> bcList = new List<BaseControl>();
                List<BaseControl> list = pg.Children;
                ReportUtils.GetControls(list, ref bcList, new List<Type>() { typeof(Grid), typeof(GridAddedRow) });
                if (bcList == null)
                {
                    MessageBox.Show("На указанной Вами странице таблиц нет!\nВыберите другую страницу","Загрузка таблиц из CSV файла",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                    return;
                }
                s = "";
                DataTable dt = null;
                while (!sr.EndOfStream)
                {
                    s = sr.ReadLine();
                    if (!String.IsNullOrEmpty(s))
                    {
                        if (s.ToUpper().StartsWith("CDATA"))
                        {
                            // Values are assigned to columns by position, e.g. "CDATA;a;b" fills
                            // column 0 with "a" and column 1 with "b". A value that is missing or
                            // cannot be stored leaves its cell at the default, because each
                            // failure is ignored.
                            List<string> values = (s.Split(';').Skip(1).ToList());
                            if ((values != null )&& (dt != null))
                            {
                                DataRow dr = dt.NewRow();
                                for (int col = 0; col < dt.Columns.Count; col++)
                                {
                                    try
                                    {
                                        dr[col] = values[col];
                                    }
                                    catch { }
                                }
                                dt.Rows.Add(dr);
                                dt.AcceptChanges();
                            }
                        }
                        else if (s.ToUpper().StartsWith(@"ТАБЛИЦА"))
                        {
                            // An unknown table name leaves dt unchanged, so the following rows go
                            // into the table selected before it, or are dropped when none is
                            // selected yet.
                            string tablename = s.Split(';')[1];
                            SetAnketaStatus(statustext + " Таблица: " + tablename , 0);
                            BaseControl bs = bcList.Where(t => t.Name == tablename).SingleOrDefault();
                            if (bs != null)
                            {
                                // Grid and GridAddedRow controls are used through BaseGrid here;
                                // existing rows are removed, so an import replaces a table rather
                                // than adding to it.
                                dt = (bs as BaseGrid).Data;
                                dt.Clear();
                                dt.AcceptChanges();
                            }
                        }
                    }
                }
                PageManager pmanager = new PageManager(window);
                pmanager.RefreshPage(pg);
            }
        }

        /// <summary>
        /// Writes code page 1251 and starts with a "Страница;&lt;name&gt;" line; the field sw is
        /// set here so that ExportTable writes into the same file.
        /// </summary>
        void ExportTablesCSV(Page pg, string CSVFilePath)
        {
            using (sw = new System.IO.StreamWriter(CSVFilePath, false, System.Text.Encoding.GetEncoding(1251)))
            {
                sw.WriteLine("Страница;{0}", pg.Name);
                ExportTable(pg.Children);
            }
        }

        /// <summary>
        /// Walks the controls recursively: nested pages add another page line, and containers,
        /// added pages and meta grids pass their contents on. A Grid with no rows, or whose name
        /// contains "Заголовок", is skipped. Each written table gets a "Таблица;name;rows;columns"
        /// line followed by one CDATA line per row. Values are not quoted, so a ';' inside a value
        /// becomes an extra field on import.
        /// </summary>
        void ExportTable(List<BaseControl> bclist)
        {
            foreach (BaseControl bc in bclist)
            {
                if (bc is Page)
                {
                    sw.WriteLine("Страница;{0}", bc.Name);
                    ExportTable(bc.Children);
                }
                else if (bc is MetaConrol)
                {
                    ExportTable(bc.Children);
                }
                else if (bc is GridAddedPage)
                {
                    ExportTable((bc as GridAddedPage).Pages);
                }
                else if (bc is MetaGrid)
                {
                    ExportTable((bc as MetaGrid).Tables.ToList<BaseControl>());
                }
                else if (bc is Grid)
                {
                    Grid grid = bc as Grid;
                    if (grid.Data.Rows.Count == 0)
                    {
                        continue;
                    }
                    //skip Headers
                    if (grid.Name.Contains("Заголовок"))
                    {
                        continue;
                    }
                    //
                    sw.WriteLine(string.Format(@"Таблица;{0};{1};{2}", grid.Name, grid.Data.Rows.Count, grid.Data.Columns.Count));
                    for (int i = 0; i < grid.Data.Rows.Count; i++)
                    {
                        string s = "CDATA;";
                        for (int j = 0; j < grid.Columns.Count; j++)
                        {
                            s += grid.Data.Rows[i][j] + ";";
                        }
                        // Trimming also drops trailing empty values, e.g. "CDATA;a;;;" becomes
                        // "CDATA;a", so on import only the first column is set.
                        s = s.Trim(';');
                        sw.WriteLine(s);
                    }
                }
                    else if (bc is GridAddedRow)
                {
                    GridAddedRow grid = bc as GridAddedRow;
                    // An empty added-row table still gets a header and one CDATA line listing
                    // "1:name;2:name" for its columns; ImportTablesCSV reads that line as an
                    // ordinary data row.
                    if (grid.Data.Rows.Count == 0)
                    {
                        sw.WriteLine(string.Format(@"Таблица;{0};{1};{2}", grid.Name, grid.Data.Rows.Count, grid.Data.Columns.Count));
                        //
                        string s = "CDATA;";
                        for (int j = 0; j < grid.Columns.Count; j++)
                        {
                            s += String.Format("{0}:{1};", j + 1, grid.Columns[j].Name);
                        }
                        s = s.Trim(';');
                        sw.WriteLine(s);
                        //
                    }
                    else
                    {
                        sw.WriteLine(string.Format(@"Таблица;{0};{1};{2}", grid.Name, grid.Data.Rows.Count, grid.Data.Columns.Count));
                        for (int i = 0; i < grid.Data.Rows.Count; i++)
                        {
                            string s = "CDATA;";
                            for (int j = 0; j < grid.Columns.Count; j++)
                            {
                                s += grid.Data.Rows[i][j] + ";";
                            }
                            s = s.Trim(';');
                            sw.WriteLine(s);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the whole report, since Report is passed where a Page is expected.
        /// </summary>
        private string SerializeReport()
        {
            return SerializeReport(Report);
        }

        /// <summary>
        /// Returns an empty string for a null page. The XML declaration and indentation use the
        /// encoding from the report's serializer settings, while the bytes are turned back into
        /// text as UTF-8.
        /// </summary>
        private string SerializeReport(Page page)
        {
            if (page != null)
            {

                EditorViewSerializer serializer = new EditorViewSerializer();
                MemoryStream stream = new MemoryStream();
                XmlWriterSettings writer_settings = new XmlWriterSettings();
                writer_settings.Encoding = Report.SerialaizerConfig.GetEncoding();
                writer_settings.Indent = true;
                writer_settings.OmitXmlDeclaration = false;                
                XmlWriter writer = XmlWriter.Create(stream, writer_settings);
                serializer.Serialize(writer, page, Report.SerialaizerConfig);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
            else return string.Empty;
        }

        /// <summary>
        /// Passes text and status ID to the window; the callers here pass 0, and 1 after a failed
        /// load.
        /// </summary>
        public void SetAnketaStatus(string StatusText, int StatusID)
        {
            window.SetStatus(StatusText, StatusID);
        }

        /// <summary>
        /// Writer shared by ExportTablesCSV and ExportTable for one export.
        /// </summary>
        StreamWriter sw = null;

    }
}
