using System;
using System.IO;
using System.Net;
using torbetra.Common.Mediator;
using torbetra.Common.Properties;

namespace torbetra.Utils
{
    public static class AnketFormUpdaterFromWeb
    {
        // Загружает в папку моделей все модели форм из списка на сервере (адрес ModelsUrl в настройках).
        // Ошибка сети (WebException) уходит вызывающему.
        public static void Update()
        {
            string url = Settings.Default.ModelsUrl;
            int count = 0;
            using (WebClient client = CreateWebClient())
            {
                string list = client.DownloadString(url);
                foreach (string name in list.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    client.DownloadFile(url + Uri.EscapeDataString(name), Path.Combine(AppGlobal.Instance.Config.ModelsPath, name));
                    count++;
                }
            }
            if (EditorApp.MainView != null)
                EditorApp.MainView.SetStatus(String.Format("Загружено моделей форм с сервера: {0}", count), 0);
        }

        // Клиент с прокси-сервером из настроек (или без прокси)
        public static WebClient CreateWebClient()
        {
            WebClient client = new WebClient();
            client.Proxy = Settings.Default.UseProxy ? new SettingsProxy() : null;
            return client;
        }

        // Прокси-сервер из настроек. WebProxy пускает адреса 127.0.0.1 и localhost мимо прокси,
        // этот - нет: заменитель сервера работает на 127.0.0.1.
        class SettingsProxy : IWebProxy
        {
            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                return new UriBuilder("http", Settings.Default.ProxyAddress, Settings.Default.ProxyPort).Uri;
            }

            public bool IsBypassed(Uri host)
            {
                return false;
            }
        }
    }
}
