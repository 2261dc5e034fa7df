using System;
using System.Windows.Forms;

namespace torbetra.ElectroSignature
{
    public class ElectroSignatureEngineIonic
    {
        public static Form ParentForm { get; set; }

        public byte[] Sign(string name, byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] SignArchive(string name, byte[] zipBytes)
        {
            throw new NotImplementedException();
        }

        public byte[] AddSign(byte[] packet)
        {
            throw new NotImplementedException();
        }
    }
}
