using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using torbetra.Common.ControlModel;
using torbetra.Common.Mediator;

namespace torbetra.Common.Serializer
{
    // Отчёт или его раздел в XML (.xtdd) и обратно
    public class EditorViewSerializer
    {
        public static SerialaizerConfig config = new SerialaizerConfig();

        public void Serialize(XmlWriter writer, Page page, SerialaizerConfig config)
        {
            new XmlSerializer(page.GetType()).Serialize(writer, page);
            writer.Flush();
        }

        public Report Deserialize(string file, EditorMediator mediator)
        {
            Report report = (Report)Read(file);
            report.InitSouceMetaControlHandler();
            ReportUtils.DoAction(report.Children, mediator.PostProcessingControlAdd);
            return report;
        }

        // Значения раздела из файла переносятся в элементы страницы с теми же именами
        public void Deserialize(string file, Page page)
        {
            Dictionary<string, BaseControl> controls = new Dictionary<string, BaseControl>();
            ReportUtils.DoAction(page.Children, (x) => controls[x.Name ?? ""] = x);
            ReportUtils.DoAction(Read(file).Children, (x) =>
            {
                BaseControl target;
                if (!controls.TryGetValue(x.Name ?? "", out target)) return;
                if (x is SimpleEdit && target is SimpleEdit)
                {
                    target.EditValue = x.EditValue;
                }
                else if (x is BaseGrid && target is BaseGrid)
                {
                    DataTable data = (target as BaseGrid).Data;
                    data.Clear();
                    foreach (DataRow row in (x as BaseGrid).Data.Rows) data.Rows.Add(row.ItemArray);
                    data.AcceptChanges();
                }
            });
        }

        static Page Read(string file)
        {
            using (StreamReader stream = new StreamReader(file, config.GetEncoding()))
            using (XmlReader reader = XmlReader.Create(stream))
            {
                reader.MoveToContent();
                System.Type type = typeof(Page).Assembly.GetType(typeof(Page).Namespace + "." + reader.LocalName);
                return (Page)new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}
