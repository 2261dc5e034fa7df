using System.Configuration;

namespace torbetra.Common.Properties
{
    // Настройки пользователя
    public sealed class Settings : ApplicationSettingsBase
    {
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        // Mono записывает значения по умолчанию пустыми, и после перезапуска они читаются как "":
        // перед сохранением все значения задаются явно
        public override void Save()
        {
            foreach (SettingsProperty property in Properties)
                this[property.Name] = this[property.Name];
            base.Save();
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string INNOR
        {
            get { return (string)this["INNOR"]; }
            set { this["INNOR"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string KPPOR
        {
            get { return (string)this["KPPOR"]; }
            set { this["KPPOR"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseProxy
        {
            get { return (bool)this["UseProxy"]; }
            set { this["UseProxy"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ProxyAddress
        {
            get { return (string)this["ProxyAddress"]; }
            set { this["ProxyAddress"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ProxyPort
        {
            get { return (int)this["ProxyPort"]; }
            set { this["ProxyPort"] = value; }
        }

        // Адрес списка моделей форм на сервере
        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:8095/models/")]
        public string ModelsUrl
        {
            get { return (string)this["ModelsUrl"]; }
            set { this["ModelsUrl"] = value; }
        }

        // Адрес приёма пакетов на сервере
        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:8095/packets/")]
        public string SubmitUrl
        {
            get { return (string)this["SubmitUrl"]; }
            set { this["SubmitUrl"] = value; }
        }
    }
}
