/*
 * Keeps at most one open configuration, together with the settings and event descriptions it
 * depends on. ReadConfigurationSettings must run before Create or Load, which throw otherwise.
 * Both call Close first, so the previous configuration, its source file and its saved version are
 * dropped. Load tries the newer XML format and falls back to the older serializer, while Save
 * always writes the newer format. Unsaved edits are detected by comparing Info.Version with the
 * version recorded at the last load or save.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Utils.Configurator;

namespace ConfiguratorBKU3200D.Models
{
    class ConfigurationManager
    {
        protected ConfigurationSetting confSetting = null;
        protected Configuration conf = null;
        protected EventDescriptionRepository eventDescriptions = null;

        public string SourceFile { get; protected set; } = string.Empty;
        public IConfigurationSetting ConfigurationSetting => confSetting;


        public IConfiguration Configuration => conf;
        public IEventRepository EventDescriptions => eventDescriptions;
        public int? SavedVersion { get; protected set; } = null;
        /// <summary>
        /// Passed on to every configuration this manager creates or loads.
        /// </summary>
        public Dispatcher Dispatcher { get; set; }

        public IConfiguration Create(ConfigurationInfo info)
        {
            if (confSetting == null)
            {
                throw new Exception("Не загружены настройки");
            }

            // A created configuration has no SourceFile and a null SavedVersion, so IsSaved
            // reports it as unsaved until it is first saved.
            Close();
            conf = new Configuration(ConfigurationSetting, info) { Dispatcher = Dispatcher };
            return conf;
        }

        public void Close()
        {
            SourceFile = string.Empty;
            SavedVersion = null;
            conf = null;
        }

        public IConfiguration Load(string fileName)
        {
            if (ConfigurationSetting == null)
            {
                throw new Exception("Не загружены настройки");
            }

            Close();

            try
            {
                // The deserializer fills an existing object rather than returning one, so an
                // object is built first from the loaded settings.
                conf = new Configuration(confSetting, new ConfigurationInfo() { DeviceAddress = 1, Name = "Конфигурация" });
                ConfiguratorToXmlNewSerializer.Deserialize(fileName, conf);
                SavedVersion = conf.Info.Version;
            }
            catch
            {
                // Any failure discards the partly filled object, so the fallback below runs.
                conf = null;
            }

            if(conf == null)
            {
                try
                {
                    // Failures here are swallowed, and the caller gets only the generic error
                    // below without the specific cause. A file read this way leaves SavedVersion
                    // null, so it counts as unsaved until it is saved.
                    conf = ConfigurationXmlSerializer.Deserialize(fileName, ConfigurationSetting);
                }
                catch
                {

                }

            }

            if(conf == null)
            {
                throw new Exception("Неправильный файл конфигурации");
            }

            conf.Dispatcher = this.Dispatcher;
            SourceFile = fileName;
            return conf;
        }

        public async Task<IConfiguration> LoadAsync(string fileName)
        {
            // Load and its file reading run on a thread-pool thread, and its exceptions reach the
            // awaiting caller.
            var task = Task.Run(() => { return Load(fileName); });
            await task;

            if (task.IsFaulted)
            {
                throw task.Exception.InnerException;
            }

            return task.Result;
        }

        public void Save(string fileName)
        {
            // With no open configuration nothing is written and the saved state is unchanged.
            if (!IsExist)
            {
                return;
            }

            ConfiguratorToXmlNewSerializer.Serialize(conf).Save(fileName);
            // These are recorded only after the write succeeds, so a failed save leaves the
            // previous SourceFile and SavedVersion in place.
            SavedVersion = conf.Info.Version;
            SourceFile = fileName;
        }

        public async Task SaveAsync(string fileName)
        {
            var task = Task.Run(() => { Save(fileName); });
            await task;

            if (task.IsFaulted)
            {
                throw task.Exception.InnerException;
            }
        }

        public bool IsExist => this.Configuration != null;
        public bool IsSaved()
        {
            // With nothing open there is nothing to lose, so this counts as saved.
            if (this.Configuration == null)
            {
                return true;
            }

            return SourceFile != string.Empty && SavedVersion != null && this.Configuration.Info.Version == SavedVersion;
        }

        public void ReadConfigurationSettings(string fileName)
        {
            confSetting = new ConfigurationSettingsXMLSerializer().Deserialize(fileName);
        }

        public void ReadEventDescriptions(string fileName)
        {
            eventDescriptions = EventDescriptionRepository.Load(fileName);
        }


    }
}
