/*
 * Builds WinForms editors for a page of the report model and keeps them in step with it.
 * GeneratePage builds a page once: a scrolling top-down panel with the page caption, then
 * AddEditors walks the page's children recursively. Each SimpleEdit gets a label and a text box,
 * each BaseGrid a label and a DataGridView, and any other control a group box holding its own
 * children; nested pages and page groups are skipped. Text boxes and grids write user edits back
 * into EditValue or the grid's DataTable and set ReportChange on the report remembered from the
 * first page built, until ReInit clears it. Grids redraw when their DataTable changes, and
 * RefreshPage pushes current field values into the text boxes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using torbetra.Common.ControlModel;
using torbetra.Common.View;

namespace torbetra.Common.Control
{
    /// <summary>
    /// Carries a readable status text; GeneratePage sends one after each page it builds.
    /// </summary>
    public delegate void OnStatusPageManagerDelegate(object sender, string Status);

    // Строит редакторы страницы: подпись и поле ввода для SimpleEdit, таблица для Grid,
    // группа для MetaConrol и MetaGrid. Редакторы хранятся в самой странице.
    public class PageManager
    {
        /// <summary>
        /// Found from the first page built and reused for later pages; edit handlers set its
        /// ReportChange flag, and while it is null edits mark nothing.
        /// </summary>
        Report report;

        public PageManager(IEditorWindow window)
        {
        }

        public event OnStatusPageManagerDelegate OnStatus;

        // Забывает отчёт, для которого строились страницы
        public void ReInit()
        {
            // The next GeneratePage looks the report up again from its page, so pages of a newly
            // opened report mark that report as changed.
            report = null;
        }

        public void GeneratePage(Page page)
        {
            // A page that already has a panel is left as it is; DisposePage clears the panel so
            // the next call rebuilds it.
            if (page.EditorPanel != null) return;
            // ReportOf climbs ParentPage links to the top page; if that page is not a Report the
            // as-cast leaves report null.
            if (report == null) report = ReportUtils.ReportOf(page) as Report;
            FlowLayoutPanel panel = NewFlow();
            // Fill and AutoScroll let a long page scroll inside its host, while the nested flows
            // from NewFlow size to their content.
            panel.Dock = DockStyle.Fill;
            panel.AutoScroll = true;
            panel.Controls.Add(new Label { Text = page.Caption, AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) });
            AddEditors(panel, page);
            // Set only after all editors exist, which is what the check at the top tests.
            page.EditorPanel = panel;
            if (OnStatus != null) OnStatus(this, "Создана страница: " + page.Caption);
        }

        static FlowLayoutPanel NewFlow()
        {
            // WrapContents false keeps one column; AutoSize lets flows inside group boxes grow to
            // fit their editors.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        }

        void AddEditors(System.Windows.Forms.Control parent, BaseControl owner)
        {
            foreach (BaseControl bc in owner.Children)
            {
                // Pages and page groups get their own panels through GeneratePage, so they are not
                // drawn inside the parent page.
                if (bc is Page || bc is GridAddedPage) continue;
                // Mandatory fields get a trailing asterisk, e.g. caption "Name" becomes "Name *".
                string caption = bc.IsMandatoryToFill ? bc.Caption + " *" : bc.Caption;
                if (bc is SimpleEdit)
                {
                    parent.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
                    // Tag links the box to its model field so Refresh can find it later.
                    TextBox box = new TextBox { Text = bc.Text, Tag = bc, Width = 400 };
                    box.TextChanged += (s, e) =>
                    {
                        // Every text change stores the whole box text, so EditValue of an edited
                        // field is always a string.
                        bc.EditValue = box.Text;
                        if (report != null) report.ReportChange = true;
                    };
                    parent.Controls.Add(box);
                }
                else if (bc is BaseGrid)
                {
                    parent.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
                    parent.Controls.Add(NewGrid(bc as BaseGrid));
                }
                else
                {
                    GroupBox group = new GroupBox { Text = caption, AutoSize = true };
                    FlowLayoutPanel inner = NewFlow();
                    // Places the inner flow below the group box caption; the box grows around it
                    // through AutoSize.
                    inner.Location = new Point(6, 18);
                    // Recursion lets groups nest to any depth, each with its own box.
                    AddEditors(inner, bc);
                    group.Controls.Add(inner);
                    parent.Controls.Add(group);
                }
            }
        }

        // Таблица заполняется из Data и показывает её изменения, правки пользователя записываются в Data
        DataGridView NewGrid(BaseGrid grid)
        {
            // Only GridAddedRow lets the user add and delete rows; Grid gets wide row headers for
            // the row captions that Fill sets.
            DataGridView view = new DataGridView
            {
                AllowUserToAddRows = grid is GridAddedRow,
                AllowUserToDeleteRows = grid is GridAddedRow,
                Width = 700,
                Height = 160,
                RowHeadersWidth = grid is Grid ? 160 : 40,
                Tag = grid
            };
            // Columns are added in model order, the same order Data's columns are built in, so
            // view column i is Data column i.
            foreach (SimpleEdit column in grid.Columns) view.Columns.Add(column.Name, column.Caption);
            Fill(view, grid);
            // В Mono щелчок по таблице не передаёт ей клавиатуру
            view.MouseDown += (s, e) => view.Focus();
            // Re-entry guard shared by the handlers below: while one of them writes to Data, or
            // Show redraws the view, events raised by that write are ignored.
            bool writing = false;
            DataGridViewCellEventHandler store = (s, e) =>
            {
                // Header cells (row -1) and the empty new-row placeholder are not stored.
                if (writing || e.RowIndex < 0 || view.Rows[e.RowIndex].IsNewRow) return;
                // An empty cell is stored as an empty string.
                object value = view.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? "";
                // Select() returns the rows that are not deleted, in order, so view row i maps to
                // rows[i].
                DataRow[] rows = grid.Data.Select();
                // Unchanged values stop here, so CellLeave on a cell that was not edited does not
                // mark the report changed; e.g. cell "abc" over stored "abc" returns.
                if (e.RowIndex < rows.Length && Convert.ToString(rows[e.RowIndex][e.ColumnIndex]) == Convert.ToString(value)) return;
                writing = true;
                // A view row past the end of Data is a row the user just added, so a new DataRow
                // is appended; the RowChanged it raises is ignored because writing is set.
                DataRow row = e.RowIndex < rows.Length ? rows[e.RowIndex] : grid.Data.Rows.Add();
                row[e.ColumnIndex] = value;
                writing = false;
                // Only a real write to Data marks the report changed.
                if (report != null) report.ReportChange = true;
            };
            view.CellValueChanged += store;
            // В Mono значение первой ячейки новой строки появляется только после CellValueChanged
            view.CellLeave += store;
            // В Mono удаление строки пользователем не вызывает UserDeletingRow,
            // а уничтожение таблицы, уже отделённой от родителя, удаляет её строки
            view.RowsRemoved += (s, e) =>
            {
                DataRow[] rows = grid.Data.Select();
                // A view with no parent is being torn down after it left its form, so its row
                // removal must not delete data; rows past Data's count have no data row.
                if (writing || view.Parent == null || e.RowIndex >= rows.Length) return;
                writing = true;
                // Removed view rows map to undeleted Data rows at the same indexes; e.g. removing
                // 2 rows at index 1 of 4 deletes rows[1] and rows[2], and later Select() calls
                // skip them.
                for (int i = e.RowIndex; i < e.RowIndex + e.RowCount && i < rows.Length; i++) rows[i].Delete();
                writing = false;
                if (report != null) report.ReportChange = true;
            };
            // Redraws the whole view from Data unless the change came from this view's own
            // handlers.
            void Show()
            {
                if (writing) return;
                writing = true;
                Fill(view, grid);
                writing = false;
            }
            DataRowChangeEventHandler changed = (s, e) =>
            {
                // Commit comes from AcceptChanges, which changes no values, so nothing is redrawn.
                if (e.Action != DataRowAction.Commit) Show();
            };
            DataTableClearEventHandler cleared = (s, e) => Show();
            grid.Data.RowChanged += changed;
            grid.Data.RowDeleted += changed;
            grid.Data.TableCleared += cleared;
            // Data belongs to the model and outlives the view, so its handlers are removed here;
            // otherwise a rebuilt page would leave old views subscribed to the same table.
            view.Disposed += (s, e) =>
            {
                grid.Data.RowChanged -= changed;
                grid.Data.RowDeleted -= changed;
                grid.Data.TableCleared -= cleared;
            };
            return view;
        }

        static void Fill(DataGridView view, BaseGrid grid)
        {
            // All rows are cleared and added again; cell values come from ItemArray in Data column
            // order.
            view.Rows.Clear();
            DataRow[] rows = grid.Data.Select();
            for (int i = 0; i < rows.Length; i++)
            {
                view.Rows.Add(rows[i].ItemArray);
                // Only Grid shows row captions, taken from the model row at the same index; the
                // Rows getter rebuilds row cells from Data on each access.
                if (grid is Grid && i < grid.Rows.Count) view.Rows[i].HeaderCell.Value = grid.Rows[i].Caption;
            }
        }

        // Показывает текущие значения полей; таблицы сами следуют за своими Data
        public void RefreshPage(Page page)
        {
            // A page that was never built is skipped.
            if (page.EditorPanel != null) Refresh(page.EditorPanel);
        }

        static void Refresh(System.Windows.Forms.Control parent)
        {
            foreach (System.Windows.Forms.Control control in parent.Controls)
            {
                // Grids are tagged with a BaseGrid and are left alone here. Setting a box's Text
                // to a different value raises TextChanged, which writes the same value back and
                // sets ReportChange.
                if (control.Tag is SimpleEdit) control.Text = (control.Tag as SimpleEdit).Text;
                // Recurses into every child so boxes inside group boxes are reached.
                Refresh(control);
            }
        }

        // Редакторы страницы удаляются и будут построены заново при показе
        public void DisposePage(Page page)
        {
            // Disposing the panel also disposes its grids, which unhooks their Data handlers.
            page.Remove();
        }
    }
}
