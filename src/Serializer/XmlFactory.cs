using System;
using System.Collections.Generic;

namespace torbetra.Common.Serializer
{
    public class XmlFactory
    {
        public byte[] Serialize(object value, string ns)
        {
            throw new NotImplementedException();
        }

        public bool CheckXSD(byte[] xml)
        {
            throw new NotImplementedException();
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
        public int nRec;
        public List<_ES_REC> ES_REC = new List<_ES_REC>();
    }

    public class _ES_REC
    {
        public string IdInfoOR;
        public string REZ_ES;
        public List<_ERRORS_ES> ERRORS_ES = new List<_ERRORS_ES>();
    }

    public class _ERRORS_ES
    {
        public int nRec;
        public List<_ERR_REC> ERR_REC = new List<_ERR_REC>();
    }

    public class _ERR_REC
    {
        public int RecId;
        public string KOD_ERR;
        public string NAM_ERR;
    }
}
