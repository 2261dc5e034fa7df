/*
 * Creates and extends signed packages. Sign asks for a certificate, then packs the data under its
 * name together with a detached CMS signature under name + ".sig"; SignArchive does the same for
 * bytes that are already a zip. AddSign unpacks a package and, for each file with a matching
 * ".sig" entry, decodes the old signature and adds a new signer to it, so earlier signers are
 * kept. When the user has no certificate or cancels, these methods return null.
 * ElectroSignatureEngineIonic reuses Signed, CoSigned and SelectCertificate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;

namespace torbetra.ElectroSignature
{
    // Пакет: zip с файлом и его отсоединённой подписью CMS (имя файла + ".sig"); zip - SharpZipLib
    public class ElectroSignatureEngine
    {
        /// <summary>
        /// Owner for message boxes and the certificate dialog; static, so shared by all instances.
        /// </summary>
        public static Form ParentForm { get; set; }

        public byte[] Sign(string name, byte[] data)
        {
            X509Certificate2 cert = SelectCertificate(ParentForm);
            return cert == null ? null : Pack(Signed(name, data, cert));
        }

        public byte[] SignArchive(string name, byte[] zipBytes)
        {
            return Sign(name, zipBytes);
        }

        public byte[] AddSign(byte[] packet)
        {
            // Unpacked before the certificate is chosen, so an unreadable package fails before any
            // dialog opens.
            Dictionary<string, byte[]> entries = Unpack(packet);
            X509Certificate2 cert = SelectCertificate(ParentForm);
            return cert == null ? null : Pack(CoSigned(entries, cert));
        }

        static byte[] Pack(Dictionary<string, byte[]> entries)
        {
            // Read only after the zip stream is closed, because the zip directory is written on
            // close; ToArray still works on a closed MemoryStream.
            MemoryStream ms = new MemoryStream();
            using (ZipOutputStream zip = new ZipOutputStream(ms))
            {
                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    // Size is given before writing so it goes into the entry header.
                    zip.PutNextEntry(new ZipEntry(entry.Key) { Size = entry.Value.Length });
                    zip.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            return ms.ToArray();
        }

        internal static Dictionary<string, byte[]> Unpack(byte[] packet)
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            using (ZipInputStream zip = new ZipInputStream(new MemoryStream(packet)))
            {
                ZipEntry entry;
                while ((entry = zip.GetNextEntry()) != null)
                {
                    MemoryStream ms = new MemoryStream();
                    zip.CopyTo(ms);
                    // Duplicate names keep the last entry; directories come out as empty arrays.
                    entries[entry.Name] = ms.ToArray();
                }
            }
            return entries;
        }

        internal static Dictionary<string, byte[]> Signed(string name, byte[] data, X509Certificate2 cert)
        {
            // Detached: the .sig entry holds only the signature and the content stays in the data
            // entry.
            return new Dictionary<string, byte[]> { { name, data }, { name + ".sig", SignData(data, null, cert) } };
        }

        // Добавляет подпись к каждому подписанному файлу пакета
        internal static Dictionary<string, byte[]> CoSigned(Dictionary<string, byte[]> entries, X509Certificate2 cert)
        {
            // A file counts as signed only if an entry with its name plus ".sig" exists; names are
            // copied to a list because the loop replaces dictionary values, which would break
            // enumeration of Keys.
            List<string> signed = entries.Keys.Where(name => entries.ContainsKey(name + ".sig")).ToList();
            if (signed.Count == 0)
                throw new InvalidOperationException("В пакете нет подписанных файлов.");
            foreach (string name in signed)
                entries[name + ".sig"] = SignData(entries[name], entries[name + ".sig"], cert);
            return entries;
        }

        static byte[] SignData(byte[] data, byte[] signature, X509Certificate2 cert)
        {
            // Detached mode: the content is supplied here and left out of the encoded result.
            SignedCms cms = new SignedCms(new ContentInfo(data), true);
            // Decoding the old signature keeps its signers, so ComputeSignature adds one more
            // instead of starting over.
            if (signature != null)
                cms.Decode(signature);
            // Only the signer's own certificate is embedded, not its chain.
            cms.ComputeSignature(new CmsSigner(cert) { IncludeOption = X509IncludeOption.EndCertOnly });
            return cms.Encode();
        }

        // Сертификат с закрытым ключом из хранилища CurrentUser\My; выбор - только если их несколько
        internal static X509Certificate2 SelectCertificate(Form parent)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Only certificates with a private key can sign.
            List<X509Certificate2> certs = store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
            store.Close();
            if (certs.Count == 0)
            {
                MessageBox.Show(parent, "В хранилище сертификатов пользователя (Личные) нет сертификата с закрытым ключом.", "Электронная подпись", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            if (certs.Count == 1)
                return certs[0];
            using (Form form = new Form { Text = "Выбор сертификата для подписи", Size = new Size(600, 300), StartPosition = FormStartPosition.CenterParent })
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                list.Items.AddRange(certs.Select(c => (object)String.Format("{0} (действителен до {1:d})", c.GetNameInfo(X509NameType.SimpleName, false), c.NotAfter)).ToArray());
                // The first certificate is preselected, so OK without a click picks it.
                list.SelectedIndex = 0;
                // Setting DialogResult closes the modal form as if OK were pressed.
                list.DoubleClick += (s, e) => { form.DialogResult = DialogResult.OK; };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                form.Controls.Add(list);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // List items were added in certs order, so the selected index picks the matching
                // certificate.
                return form.ShowDialog(parent) == DialogResult.OK ? certs[list.SelectedIndex] : null;
            }
        }
    }
}
