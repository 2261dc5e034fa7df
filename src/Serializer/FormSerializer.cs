using System;
using System.Xml;
using System.Xml.Serialization;
using torbetra.Common.ControlModel;

namespace torbetra.Common.Serializer
{
    // Читает модель формы в отчёт
    public class FormSerializer
    {
        public Report Deserialize(XmlTextReader reader, bool newGuid)
        {
            Report report = (Report)new XmlSerializer(typeof(Report)).Deserialize(reader);
            if (report == null) return null;
            if (newGuid) report.guid = Guid.NewGuid().ToString();
            report.InitSouceMetaControlHandler();
            return report;
        }
    }
}
