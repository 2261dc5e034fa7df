/*
 * Declares the contract between the editor's window and the code that drives it. ITreeListWindow
 * exposes a tree list and takes a report, and IEditorWindow adds one event per menu command, the
 * buttons, panel and splitter whose state the driver changes, and calls that page, reinitialise
 * and set status. EditorModel holds the open report and the page on screen. ValidatingEventArgs
 * with its delegate lets a validation handler pass a page back to the code that raised the event.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using torbetra.Common.ControlModel;

namespace torbetra.Common.View
{
    public interface ITreeListWindow
    {
        TreeList tlControls { get; }
        /// <summary>
        /// Write-only: an implementation receives the report through this setter, and the interface
        /// offers no way to read it back.
        /// </summary>
        Report Report { set; }
    }

    public interface IEditorWindow : ITreeListWindow
    {
        event EventHandler SaveAs;
        event EventHandler ExportToPdf;
        event EventHandler ExportToRtf;
        event EventHandler ExportToExcel;
        event EventHandler AboutProgram;
        event EventHandler NetworkSettings;
        event EventHandler Save;
        event EventHandler LoadFile;
        event EventHandler OpenModels;
        event EventHandler SavePacketAs;
        event EventHandler SendPacket;
        event EventHandler DocumentsSubmitterOpen;
        event EventHandler CreateNew;
        /// <summary>
        /// Every other event passes plain EventArgs. This one passes ValidatingEventArgs, so
        /// whoever raises it can read the Page a handler set once the handlers have returned.
        /// </summary>
        event ValidatingEventHandler Validating;
        event EventHandler PrintPacket;
        event EventHandler AddSign;
        event EventHandler OrganizationData;
        event EventHandler AttachFile;
        event EventHandler ExportXtddExcel;
        event EventHandler LoadSection;
        event EventHandler SaveSection;
        event EventHandler LoadTablesCSV;
        event EventHandler SaveTablesCSV;
        event EventHandler LoadTableOTKAZ;
        event EventHandler SaveConvertedTableOTKAZ;
        event EventHandler ConvertPacket;
        event EventHandler SaveCheckProtocol;
        event EventHandler MakeArchive;
        event EventHandler Encode;
        event EventHandler Help;

        BarButtonItem SaveButton { get; }
        BarButtonItem ValidateButton { get; }
        BarButtonItem LoadTableOTKAZButton { get; }
        BarButtonItem SaveConvertedTableOTKAZButton { get; }
        BarButtonItem AttachFileButton { get; }
        Panel PanelFile { get; }
        SplitContainerControl splitterControl { get; }
        /// <summary>
        /// Title is write-only and title is read-only. They are two separate members that differ
        /// only in case, and nothing in the interface makes title return what was written to Title.
        /// </summary>
        string Title { set; }
        string title { get; }

        void DisposeCurrentPage();
        void ReInit();
        void ShowFirstPage();
        void SetStatus(string text, int id);
    }

    // Состояние окна: открытый отчёт и показанная страница
    public class EditorModel
    {
        public Report Report { get; set; }
        public Page CurrentPage { get; set; }
    }

    public class ValidatingEventArgs : EventArgs
    {
        // null - проверяется весь отчёт; обработчик ставит страницу, которую надо показать
        public Page Page { get; set; }
    }

    public delegate void ValidatingEventHandler(object sender, ValidatingEventArgs e);
}
