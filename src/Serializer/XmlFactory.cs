using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace torbetra.Common.Serializer
{
    public class XmlFactory
    {
        // Объект в XML (UTF-8) без объявлений xsi/xsd; ns - пространство имён элементов
        public byte[] Serialize(object value, string ns)
        {
            XmlSerializerNamespaces names = new XmlSerializerNamespaces();
            names.Add("", ns);
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    new XmlSerializer(value.GetType(), ns).Serialize(writer, value, names);
                }
                return stream.ToArray();
            }
        }

        // Проверка XML по встроенным схемам data_types и FSFM550P
        public bool CheckXSD(byte[] xml)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.Schemas.Add(String.Empty, XmlReader.Create(new StringReader(Properties.Resources.data_types)));
            settings.Schemas.Add(String.Empty, XmlReader.Create(new StringReader(Properties.Resources.FSFM550P)));
            settings.ValidationType = ValidationType.Schema;
            bool valid = true;
            settings.ValidationEventHandler += (sender, args) => { valid = false; };
            using (XmlReader reader = XmlReader.Create(new MemoryStream(xml), settings))
            {
                while (reader.Read())
                {
                }
            }
            return valid;
        }
    }

    // Уведомление о принятии или непринятии ЭС (550-П)
    public class KVIT
    {
        public string IDNOR;
        public string ES;
        public string SIZE_ES;
        public string DATE_ES;
        public _RECNO_ES RECNO_ES = new _RECNO_ES();
        public string DATE_KVIT;
        public string TIME_KVIT;
        public string OPER;
        public string TEL_OPER;
    }

    public class _RECNO_ES
    {
        [XmlAttribute]
        public int nRec;
        [XmlElement("ES_REC")]
        public List<_ES_REC> ES_REC = new List<_ES_REC>();
    }

    public class _ES_REC
    {
        public string IdInfoOR;
        public string REZ_ES;
        [XmlElement("ERRORS_ES")]
        public List<_ERRORS_ES> ERRORS_ES = new List<_ERRORS_ES>();
    }

    public class _ERRORS_ES
    {
        [XmlAttribute]
        public int nRec;
        [XmlElement("ERR_REC")]
        public List<_ERR_REC> ERR_REC = new List<_ERR_REC>();
    }

    public class _ERR_REC
    {
        [XmlAttribute]
        public int RecId;
        public string KOD_ERR;
        public string NAM_ERR;
    }
}
