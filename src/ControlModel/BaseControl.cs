/*
 * Defines the report's form model, which XmlSerializer reads and writes. Every control has a name,
 * caption, mandatory flag, runtime EditValue and a list of children whose element names pick the
 * concrete class; ParentPage is filled in after loading by Report. Pages hold the editor panel
 * built for them. Grids keep column definitions and rows from the file, build a string DataTable
 * from them the first time Data is read, and from then on take row cells out of Data whenever Rows
 * is read, which is how edits reach the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace torbetra.Common.ControlModel
{
    // Элемент формы. Модель и файл отчёта (.xtdd) - один XML: элемент на элемент формы,
    // названный по его классу, свойства - атрибуты.
    public abstract class BaseControl
    {
        /// <summary>
        /// Caption starts empty to match its DefaultValue, so an empty caption is not written;
        /// Children starts empty so recursive walks need no null check.
        /// </summary>
        protected BaseControl()
        {
            Caption = "";
            Children = new List<BaseControl>();
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute, DefaultValue("")]
        public string Caption { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool IsMandatoryToFill { get; set; }

        /// <summary>
        /// Runtime only; SimpleEdit writes it to the file through Value.
        /// </summary>
        [XmlIgnore]
        public object EditValue { get; set; }

        [XmlIgnore]
        public string Text
        {
            // Convert.ToString gives an empty string for a null value.
            get { return Convert.ToString(EditValue); }
        }

        /// <summary>
        /// Each listed type is written as an element named after its class, and on reading the
        /// element name chooses which class is created.
        /// </summary>
        [XmlElement(typeof(Page)), XmlElement(typeof(GridPage)), XmlElement(typeof(SimpleEdit)),
         XmlElement(typeof(MetaConrol)), XmlElement(typeof(GridAddedPage)), XmlElement(typeof(MetaGrid)),
         XmlElement(typeof(Grid)), XmlElement(typeof(GridAddedRow))]
        public List<BaseControl> Children { get; set; }

        // Страница, на которой стоит элемент
        [XmlIgnore]
        public Page ParentPage { get; set; }

        // Освобождает редакторы элемента
        public virtual void Remove()
        {
        }
    }

    public class SimpleEdit : BaseControl
    {
        public SimpleEdit()
        {
            // Starts empty so Text and Value are empty, not null, before a value is loaded.
            EditValue = "";
        }

        [XmlAttribute("Value"), DefaultValue("")]
        public string Value
        {
            get { return Text; }
            // Null becomes empty, so a missing attribute and an empty one read the same.
            set { EditValue = value ?? ""; }
        }
    }

    public class Page : BaseControl
    {
        public Page()
        {
            // Matches DefaultValue(true): visible pages do not write the attribute and pages
            // without it load visible.
            IsVisible = true;
        }

        [XmlAttribute, DefaultValue(true)]
        public bool IsVisible { get; set; }

        // Редакторы страницы, созданные PageManager
        [XmlIgnore]
        public System.Windows.Forms.Control EditorPanel { get; set; }

        public override void Remove()
        {
            if (EditorPanel != null)
            {
                EditorPanel.Dispose();
                // Cleared after Dispose so PageManager.GeneratePage builds the page again.
                EditorPanel = null;
            }
        }
    }

    public class GridPage : Page
    {
    }

    // Группа элементов
    public class MetaConrol : BaseControl
    {
    }

    // Группа страниц
    public class GridAddedPage : BaseControl
    {
        [XmlIgnore]
        public List<BaseControl> Pages
        {
            // The same list as Children, not a copy, so changes through either are seen by both.
            get { return Children; }
        }
    }

    // Группа таблиц
    public class MetaGrid : BaseControl
    {
        [XmlIgnore]
        public List<BaseGrid> Tables
        {
            // A new list on each read, so adding to it does not change Children.
            get { return Children.OfType<BaseGrid>().ToList(); }
        }
    }

    public class GridRow : BaseControl
    {
        public GridRow()
        {
            Cells = new List<SimpleEdit>();
        }

        [XmlElement("Cell")]
        public List<SimpleEdit> Cells { get; set; }
    }

    // Таблица: столбцы и строки из модели, значения в Data
    public abstract class BaseGrid : BaseControl
    {
        /// <summary>
        /// Rows as read from the file; once Data exists their captions are kept while their cells
        /// are refreshed from Data.
        /// </summary>
        List<GridRow> rows = new List<GridRow>();
        /// <summary>
        /// Created on first read of Data; while it is null Rows returns the loaded rows unchanged.
        /// </summary>
        DataTable data;

        protected BaseGrid()
        {
            Columns = new List<SimpleEdit>();
        }

        [XmlElement("Column")]
        public List<SimpleEdit> Columns { get; set; }

        // Строки для записи в файл: берутся из Data, подписи строк сохраняются
        [XmlElement("Row")]
        public List<GridRow> Rows
        {
            get
            {
                // Row i gets fresh cells from Data row i, one SimpleEdit per column named after
                // it.
                if (data != null)
                {
                    DataRow[] current = data.Select();
                    for (int i = 0; i < current.Length; i++)
                    {
                        // Data rows beyond the model rows get new rows without a caption.
                        if (i == rows.Count) rows.Add(new GridRow());
                        rows[i].Cells = data.Columns.Cast<DataColumn>()
                            .Select(c => new SimpleEdit { Name = c.ColumnName, EditValue = Convert.ToString(current[i][c]) }).ToList();
                    }
                    // Model rows past Data's count stay in the list but are not returned; e.g. 3
                    // model rows and 2 Data rows returns the first 2, and if Data grows back to 3
                    // the third row's caption is reused.
                    return rows.Take(current.Length).ToList();
                }
                return rows;
            }
            // Setting Rows before Data is first read decides the rows Data starts with.
            set { rows = value; }
        }

        [XmlIgnore]
        public DataTable Data
        {
            get
            {
                if (data == null)
                {
                    // Every column is a string, named by the column's Name, in Columns order.
                    data = new DataTable(Name);
                    foreach (SimpleEdit column in Columns) data.Columns.Add(column.Name, typeof(string));
                    foreach (GridRow row in rows)
                    {
                        // Cells are matched to columns by position, not name: with 2 columns and a
                        // row of 3 cells the first 2 are taken; a row with fewer cells leaves
                        // later columns null.
                        data.Rows.Add(row.Cells.Take(data.Columns.Count).Select(c => c.EditValue).ToArray());
                    }
                    // Loaded rows are marked unchanged, so only later edits show as Added,
                    // Modified or Deleted.
                    data.AcceptChanges();
                }
                return data;
            }
        }
    }

    // Таблица с постоянными строками
    public class Grid : BaseGrid
    {
    }

    // Таблица, строки которой добавляет пользователь
    public class GridAddedRow : BaseGrid
    {
    }
}
