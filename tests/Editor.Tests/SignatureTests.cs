/*
 * Tests signing, checking and encrypting of report packets. The static constructor fills a private
 * certificate store with one test certificate and its key, so signing finds that signer without
 * any dialog or message. The tests sign fixed report bytes with one or both signing engines and
 * pass the packet to ConvertPacket.Check, which returns the report, its name inside the packet and
 * the signers. They also cover a tampered packet and a CMS envelope made by the mediator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ionic.Zip;
using torbetra.Common.Mediator;
using torbetra.Common.View.Dialog;
using torbetra.ElectroSignature;
using Xunit;

namespace Editor.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// Check compares the returned report with these bytes byte for byte.
        /// </summary>
        static readonly byte[] report = Encoding.UTF8.GetBytes("<Report Name=\"Анкета\" />");

        // Своё хранилище сертификатов (Mono ищет его в XDG_CONFIG_HOME) с одним сертификатом с ключом:
        // сертификаты пользователя не приведут ни к окну выбора, ни к сообщению
        static SignatureTests()
        {
            // The store folder is set before any store is opened. Because a static constructor
            // runs once, all tests share it.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx");
            string cer = Path.Combine(dir, "signer.cer");
            // Only the public part goes into the .cer file. The add command puts it in the My
            // store, and importKey attaches the private key from the password-protected pfx.
            File.WriteAllBytes(cer, new X509Certificate2(pfx, "test").RawData);
            Certmgr(String.Format("-add -c My \"{0}\"", cer));
            Certmgr(String.Format("-importKey -c -p test My \"{0}\"", pfx));
        }

        static void Certmgr(string args)
        {
            // Standard input is closed so certmgr cannot wait for an answer. Standard output is
            // read to the end before WaitForExit so that a full pipe cannot block the process. The
            // exit code is not checked.
            ProcessStartInfo info = new ProcessStartInfo("certmgr", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        /// <summary>
        /// Asserts the report bytes and the signer list, and returns the file name stored in the
        /// packet.
        /// </summary>
        static string Check(byte[] packet, string signers)
        {
            string name, found;
            Assert.Equal(report, ConvertPacket.Check(packet, out name, out found));
            Assert.Equal(signers, found);
            return name;
        }

        // Пакет любого из движков: отчёт и его подпись; проверка отдаёт тот же отчёт
        [Fact]
        public void SignedPacketIsCheckedAndGivesBackTheReport()
        {
            Assert.Equal("Анкета.xtdd", Check(new ElectroSignatureEngine().Sign("Анкета.xtdd", report), "Тестовый подписант"));
            Assert.Equal("Анкета.xtdd", Check(new ElectroSignatureEngineIonic().Sign("Анкета.xtdd", report), "Тестовый подписант"));
        }

        // Добавленная подпись (запасной движок, как в v_AddSign): два подписавших
        [Fact]
        public void AddSignGivesTwoSigners()
        {
            // The second signature is added by the Ionic engine to a packet signed by the main
            // engine, and signer names are joined with a comma and a space.
            byte[] packet = new ElectroSignatureEngineIonic().AddSign(new ElectroSignatureEngine().Sign("Анкета.xtdd", report));
            Check(packet, "Тестовый подписант, Тестовый подписант");
        }

        // Пакет с изменённым отчётом не принимается
        [Fact]
        public void ChangedPacketIsRefused()
        {
            // Flips the lowest bit of the second byte and replaces the entry while keeping the
            // original signature, so the check must throw CryptographicException.
            byte[] changed = (byte[])report.Clone();
            changed[1] ^= 1;
            MemoryStream ms = new MemoryStream();
            using (ZipFile zip = ZipFile.Read(new MemoryStream(new ElectroSignatureEngine().Sign("a.xtdd", report))))
            {
                zip.UpdateEntry("a.xtdd", changed);
                zip.Save(ms);
            }
            string name, signers;
            Assert.Throws<CryptographicException>(() => ConvertPacket.Check(ms.ToArray(), out name, out signers));
        }
    
        // Шифрование пакета (v_Encode): конверт CMS на сертификат получателя, который его расшифровывает
        [Fact]
        public void EncryptedPacketOpensWithRecipientKey()
        {
            X509Certificate2 recipient = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx"), "test");
            // EncryptMsg is private and static. The envelope must name the recipient by issuer and
            // serial number, and the same certificate's private key must decrypt it back to the
            // report bytes.
            byte[] encrypted = (byte[])typeof(EditorMediator).GetMethod("EncryptMsg", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { report, new X509Certificate2Collection(recipient), "a.zip" });
            EnvelopedCms cms = new EnvelopedCms();
            cms.Decode(encrypted);
            Assert.Equal(recipient.SerialNumber, ((X509IssuerSerial)cms.RecipientInfos.Cast<RecipientInfo>().Single().RecipientIdentifier.Value).SerialNumber);
            cms.Decrypt(new X509Certificate2Collection(recipient));
            Assert.Equal(report, cms.ContentInfo.Content);
        }
    }
}
