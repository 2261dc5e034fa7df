/*
 * Builds and extends the same signed packages as ElectroSignatureEngine, with its certificate
 * choice and signing, but reads and writes the zip with DotNetZip. Entry names are written in
 * UTF-8 only when they need it. AddSign reads the whole package into a map of name to bytes, then
 * asks for a certificate and adds signatures.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;

namespace torbetra.ElectroSignature
{
    // То же, что ElectroSignatureEngine (его код подписи), с zip от DotNetZip
    public class ElectroSignatureEngineIonic
    {
        public static Form ParentForm { get; set; }

        public byte[] Sign(string name, byte[] data)
        {
            X509Certificate2 cert = ElectroSignatureEngine.SelectCertificate(ParentForm);
            return cert == null ? null : Pack(ElectroSignatureEngine.Signed(name, data, cert));
        }

        public byte[] SignArchive(string name, byte[] zipBytes)
        {
            return Sign(name, zipBytes);
        }

        public byte[] AddSign(byte[] packet)
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            using (ZipFile zip = ZipFile.Read(new MemoryStream(packet)))
            {
                foreach (ZipEntry entry in zip)
                {
                    MemoryStream ms = new MemoryStream();
                    entry.Extract(ms);
                    // Duplicate names keep the last entry.
                    entries[entry.FileName] = ms.ToArray();
                }
            }
            X509Certificate2 cert = ElectroSignatureEngine.SelectCertificate(ParentForm);
            return cert == null ? null : Pack(ElectroSignatureEngine.CoSigned(entries, cert));
        }

        static byte[] Pack(Dictionary<string, byte[]> entries)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipFile zip = new ZipFile { AlternateEncoding = Encoding.UTF8, AlternateEncodingUsage = ZipOption.AsNecessary })
            {
                foreach (KeyValuePair<string, byte[]> entry in entries)
                    zip.AddEntry(entry.Key, entry.Value);
                // The archive is fully written to ms when Save returns.
                zip.Save(ms);
            }
            return ms.ToArray();
        }
    }
}
