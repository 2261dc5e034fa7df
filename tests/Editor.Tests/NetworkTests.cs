using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using torbetra.Common.Properties;
using torbetra.DocumentsSubmitter.Views;
using torbetra.Utils;
using Xunit;

namespace Editor.Tests
{
    public class NetworkTests
    {
        // Заменитель сервера на свободном порту 127.0.0.1 с папкой folder
        static HttpListener StartServer(string folder, out int port)
        {
            // Binding to port 0 lets the OS choose a free port. The port is read back and the TCP
            // socket stopped so that HttpListener can take the same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            HttpListener listener = PortalServer.Program.Listen(port);
            // Serve loops forever. The thread is a background thread so it cannot keep the test
            // process alive, and the exception raised when the listener is closed is swallowed
            // here.
            new Thread(() => { try { PortalServer.Program.Serve(listener, folder); } catch (Exception) { } }) { IsBackground = true }.Start();
            return listener;
        }

        static string NewFolder()
        {
            // A new Guid folder per call keeps the tests from seeing each other's files. Only
            // models is created here, because Serve creates packets itself.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "models"));
            return folder;
        }

        // Обновление приносит в папку моделей модель, которой там не было
        [Fact]
        public void UpdateDownloadsListedModels()
        {
            string folder = NewFolder();
            // The random part makes the name absent from the real models folder, so finding the
            // file there afterwards can only come from the download.
            string name = "Модель_" + Guid.NewGuid().ToString("N") + ".xml";
            File.WriteAllText(Path.Combine(folder, "models", name), "<Report Name=\"Т\" Caption=\"Т\" />");
            // The file lands in the application's own models folder, which is why finally deletes
            // it.
            string target = Path.Combine(AppGlobal.Instance.Config.ModelsPath, name);
            Directory.CreateDirectory(AppGlobal.Instance.Config.ModelsPath); // сборки в тестах копируются в теневую папку без Models
            string url = Settings.Default.ModelsUrl;
            int port;
            HttpListener server = StartServer(folder, out port);
            try
            {
                // The trailing slash matters. A GET on /models/ hits the server's branch for paths
                // ending in "/" and returns the file names, one per line. A GET on
                // /models/Модель_….xml takes the last URL segment, unescaped, as the file name and
                // returns its bytes.
                Settings.Default.ModelsUrl = String.Format("http://127.0.0.1:{0}/models/", port);
                AnketFormUpdaterFromWeb.Update();
                // The bytes are compared, not text, so any change in encoding or line endings
                // during the download would fail the test.
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "models", name)), File.ReadAllBytes(target));
            }
            finally
            {
                Settings.Default.ModelsUrl = url;
                server.Close();
                File.Delete(target);
                Directory.Delete(folder, true);
            }
        }

        // Неверный прокси из настроек используется и для 127.0.0.1: ошибка сети уходит посреднику
        [Fact]
        public void UpdateThroughWrongProxyThrowsWebException()
        {
            string folder = NewFolder();
            string url = Settings.Default.ModelsUrl;
            int port;
            HttpListener server = StartServer(folder, out port);
            try
            {
                Settings.Default.ModelsUrl = String.Format("http://127.0.0.1:{0}/models/", port);
                // The proxy is loopback port 1. The test expects the request to go through that
                // proxy and fail with WebException instead of reaching the server on its own port.
                Settings.Default.UseProxy = true;
                Settings.Default.ProxyAddress = "127.0.0.1";
                Settings.Default.ProxyPort = 1;
                Assert.Throws<WebException>(() => AnketFormUpdaterFromWeb.Update());
            }
            finally
            {
                Settings.Default.ModelsUrl = url;
                Settings.Default.UseProxy = false;
                Settings.Default.ProxyAddress = "";
                Settings.Default.ProxyPort = 0;
                server.Close();
                Directory.Delete(folder, true);
            }
        }

        // Отправка отчёта оставляет на сервере ровно те же байты и показывает ответ сервера
        [Fact]
        public void SendingStoresExactBytesAndShowsAnswer()
        {
            string folder = NewFolder();
            // Zero, 0xFF and a trailing CR LF are bytes that a text conversion or line-ending
            // rewrite would alter, so equality on the server proves the upload is byte for byte.
            byte[] data = { 0, 1, 0xFF, 0xD0, 0x9F, 13, 10 };
            string url = Settings.Default.SubmitUrl;
            int port;
            HttpListener server = StartServer(folder, out port);
            try
            {
                Settings.Default.SubmitUrl = String.Format("http://127.0.0.1:{0}/packets/", port);
                using (SessionForm form = new SessionForm(data))
                {
                    // This calls the private click handler Send the way a button would, with a
                    // null sender. Renaming Send or the answer field breaks this test only at run
                    // time, since both are found by name through reflection.
                    typeof(SessionForm).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                    string answer = ((TextBox)typeof(SessionForm).GetField("answer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
                    string[] stored = Directory.GetFiles(Path.Combine(folder, "packets"));
                    // The folder is new for this test, so exactly one file means exactly one POST
                    // was stored.
                    Assert.Single(stored);
                    Assert.Equal(data, File.ReadAllBytes(stored[0]));
                    // The server answers "Пакет {name} принят: N байт" using the last URL segment
                    // as name. Finding the stored file's name followed by " принят" therefore ties
                    // the text shown in the form to this upload.
                    Assert.Contains(Path.GetFileName(stored[0]) + " принят", answer);
                }
            }
            finally
            {
                Settings.Default.SubmitUrl = url;
                server.Close();
                Directory.Delete(folder, true);
            }
        }
    }
}
