/*
 * Periodically pulls data from a "Монолит" SQL Server database into the system and serves the
 * plugin's control panel. LoadSettings builds the connection string from the settings object, and
 * RunPeriodicalProcess needs it. Each run opens a connection and reads the server clock. It then
 * syncs products and companies changed since the stored last-update time, saves the server time as
 * the new mark, and finally syncs invoices. The last-update time, template path and unit-check
 * flag live in the host executable's appSettings, and writes to them are guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Framework.Windows.Common.Services;
using Brarovo.Integration;
using Brarovo.IntegrationPlugin;

namespace Brarovo.Integration.Monolit
{
    public class MonolitPlugin : BaseIntegrationPlugin
    {
        /// <summary>
        /// Replaced as a whole through the Settings setter and read by LoadSettings and the invoice
        /// sync.
        /// </summary>
        private MonolitIntegratinSettings monolitSettings = new MonolitIntegratinSettings();
        //Строка подключени к базе данных "Монолит"
        private string monolitConnectionString = "";
       
        
        /// <summary>
        /// Only its runtime type is used, in GetControlPanelType.
        /// </summary>
        private MonolitControl monolitControl = new MonolitControl();

        // Идентификатор плагина, под которым он регистрируется в системе.
        internal const string TRANSFER_TYPE = @"MonolitIntegration";

        // Имя плагина, которое отображается в интерфейсе системы.
        internal const string TRANSFER_NAME = @"Интеграция с системой Монолит";

        /// <summary>
        /// Keys of the appSettings entries behind LastUpdateTime, TemplateFilePath and CheckUnit.
        /// </summary>
        internal const string LastUpdateDataTimeSetting = @"MonolitLastUpdateDataTime";
        internal const string TemlateFilePathSetting = @"MonolitTemlateFilePath";
        internal const string CheckUnitSetting = @"MonolitCheckUnit";
        protected override void OnStart()
        {
            // Save current edition (Network or Local)
            if (ServerHelper.ServerConnected && ServerInstance.INSTANCE != null)
            {
                // && binds tighter than ||, so this is Network when the chain node exists and is a
                // chain, or when the current node is a chain; otherwise Local.
                Common.Edition.CurrentEdition = (ServerInstance.INSTANCE.ChainNode != null && ServerInstance.INSTANCE.ChainNode.Chain || ServerInstance.INSTANCE.CurrentNode.Chain)
                    ? Common.BackVisualizationMode.Network
                    : Common.BackVisualizationMode.Local;
                logWrapper.Log.InfoFormat("CurrentNode.Chain = {0}, ChainNode.Chain = {1}.", ServerInstance.INSTANCE.CurrentNode.Chain, ServerInstance.INSTANCE.ChainNode != null && ServerInstance.INSTANCE.ChainNode.Chain);
            }
            // Logged even without a server connection, when CurrentEdition keeps whatever value it
            // already had.
            logWrapper.Log.InfoFormat("CurrentEdition - {0}.", Common.Edition.CurrentEdition);
        }

        protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
        {
            Framework.Common.RemotingHelper.RegisterSingletonObjectForUsingThroughIpc<MonolitPlugin, IPlugin>(pluginId);
        }

        public void ResetLastUpdateTime()
        {
            // Writing null stores an empty string, which the getter reads back as null. The next
            // run then passes null as the last update time to the product and company syncs.
            lock (this)
            {
                LastUpdateTime = null;
            }
        }

        /// <summary>
        /// Add is 1, so by implicit numbering Update is 2 and Delete is 3.
        /// </summary>
        internal enum OpCode : byte { Add = 1, Update, Delete };

        public IEnumerable<string> MonolitCodeGroups
        {
            get
            {
                // Unlike the other properties, this reads the .config of the executing assembly's
                // file, not the host executable's config.
                var config = ConfigurationManager.OpenExeConfiguration(
                    Assembly.GetExecutingAssembly().Location);
                if (config.AppSettings.Settings["MonolitCodeGroups"] == null)
                {
                    return Enumerable.Empty<string>();
                }

                // String.Split keeps empty entries, so "A;;B" yields "A", "", "B", and a trailing
                // semicolon adds a trailing "".
                return new List<string>(config.AppSettings.Settings["MonolitCodeGroups"].Value.Split(';'));
            }
        }

        public DateTime? LastUpdateTime
        {
            get
            {
                // The file is reopened on every read, so a value saved by another process is seen
                // on the next access.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[LastUpdateDataTimeSetting] == null)
                {
                    return null;
                }
                var dateTimeString = config.AppSettings.Settings[LastUpdateDataTimeSetting].Value;
                if (String.IsNullOrEmpty(dateTimeString))
                {
                    return null;
                }
                // Parsed with the current culture. The setter writes with value.ToString() in the
                // same culture, so the round trip depends on that culture staying the same.
                return Convert.ToDateTime(dateTimeString);
            }
            set
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // A null value is kept as an empty key rather than removing the entry.
                var dateString = value != null ? value.Value.ToString() : "";
                if (config.AppSettings.Settings[LastUpdateDataTimeSetting] == null)
                {
                    config.AppSettings.Settings.Add(LastUpdateDataTimeSetting, dateString);
                    
                }
                else
                {
                    config.AppSettings.Settings[LastUpdateDataTimeSetting].Value = dateString;
                }
                // Save writes only modified entries. RefreshSection makes later
                // ConfigurationManager.AppSettings reads in this process see the new value.
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");               
            }
        }

        public string TemplateFilePath
        {
            get
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[TemlateFilePathSetting] == null)
                {
                    // A missing key reads as an empty path.
                    return "";
                }
                return config.AppSettings.Settings[TemlateFilePathSetting].Value;
            }
            set
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[TemlateFilePathSetting] == null)
                {
                    config.AppSettings.Settings.Add(TemlateFilePathSetting, value);
                }
                else
                {
                    config.AppSettings.Settings[TemlateFilePathSetting].Value = value;
                }
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        public bool CheckUnit
        {
            get
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[CheckUnitSetting] == null)
                {
                    // A missing key defaults to checking units. Otherwise the stored
                    // "True"/"False" written by the setter is parsed back.
                    return true;
                }
                return Convert.ToBoolean(config.AppSettings.Settings[CheckUnitSetting].Value);
            }
            set
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[CheckUnitSetting] == null)
                {
                    config.AppSettings.Settings.Add(CheckUnitSetting, value.ToString());
                }
                else
                {
                    config.AppSettings.Settings[CheckUnitSetting].Value = value.ToString();
                }
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        protected override void RunPeriodicalProcess()
        {
            try
            {
                logWrapper.Log.InfoFormat("Exporting data from Monolit started.");
                using (var monolitConnection = new SqlConnection(monolitConnectionString))
                {
                    monolitConnection.Open();
                    // The mark is taken from the database's clock before syncing, so it is on the
                    // same clock as the Monolit data.
                    DateTime serverDateTime = GetServerDateTime(monolitConnection);
                    
                    // LastUpdateTime is read separately for each sync, and each read reopens the
                    // config file.
                    WareSync.SyncronizeProductData(monolitConnection, LastUpdateTime, MonolitCodeGroups, logWrapper);
                    CompanySync.SyncronizeUserData(monolitConnection, LastUpdateTime, logWrapper);

                    lock (this)
                    {
                        // Reached only if both syncs return without throwing. On failure the old
                        // mark stays, and the next run starts from the same point.
                        LastUpdateTime = serverDateTime;
                    }

                    // Invoices run after the new mark is saved, so an invoice failure does not
                    // undo the product and company progress.
                    var invoiceSync = new InvoiceSync(monolitSettings, monolitConnection, logWrapper, CheckUnit);
                    invoiceSync.SyncronizeInvoices();
                    if (invoiceSync.ErrorToSendEmail != null)
                    {
                        // Routed through the catch below, which logs it and rethrows it to the
                        // caller of the periodic process.
                        throw invoiceSync.ErrorToSendEmail;
                    }
                }
                logWrapper.Log.InfoFormat("Exporting data from Monolit finished.");
            }
            catch (Exception ex)
            {
                logWrapper.Log.Error("Exporting data from Monolit error: " + ex.Message, ex);
                throw ex;
            }
        }

        public override void LoadSettings(string settingsXml)
        {
            monolitSettings.Load(settingsXml);
            // With SqlServer "srv", DataBase "db" and integrated security, the result is "Data
            // source=srv;Initial Catalog=db;Integrated Security=true". Without integrated
            // security, the login and password are appended instead.
            this.monolitConnectionString = "Data source=" + monolitSettings.SqlServer;
            this.monolitConnectionString += ";Initial Catalog=" + monolitSettings.DataBase;            
            if (monolitSettings.IntegratedSecurity)
            {
                this.monolitConnectionString += ";Integrated Security=true";
            }
            else
            {
                this.monolitConnectionString += ";Integrated Security=false";
                this.monolitConnectionString += ";User ID=" + monolitSettings.Login;
                this.monolitConnectionString += ";Password=" + monolitSettings.Password;
            }
        }

        public override string DisplayName
        {
            get { return "Экспорт данных из системы \"Монолит\""; }
        }

        public override Brarovo.IntegrationPlugin.BasePluginSettings Settings
        {
            get
            {
                return monolitSettings;
            }
            set
            {
                // Any settings object of another type makes the field null through the as cast.
                monolitSettings = value as MonolitIntegratinSettings;
            }
        }

        public List<string> RunStoreDataUpload(Guid departmentId, DateTime date, string tempalteFilePath)
        {
            List<string> errors = null;
            lock (this)
            {
                // The path is saved before the upload starts, so it is kept even when the upload
                // fails.
                TemplateFilePath = tempalteFilePath;
            }
            try
            {
                errors = StoreBalanceUpload.UploadStoreBalance(departmentId, date, tempalteFilePath);
            }
            catch (Exception ex)
            {
                RaiseOnErrorEvent(ex);
                logWrapper.Log.ErrorFormat("Upload data to Monolit error: " + ex.Message);
            }
            // Null when the upload threw, which means the caller must tell null apart from an
            // empty error list.
            return errors;
        }

        public List<NamedValue> GetDepartmentList()
        {
            List<NamedValue> model = new List<NamedValue>();
            try
            {
                // Each department becomes a name/id pair. On failure the error is raised and
                // logged, and the entries added so far are returned.
                var entities = EntityManager.INSTANCE.GetAllNotDeleted<Department>();

                foreach (Department department in entities)
                {
                    model.Add(new NamedValue(department.NameLocal, department.Id));
                }
            }
            catch (Exception ex)
            {
                RaiseOnErrorEvent(ex);
                logWrapper.Log.ErrorFormat("Obtaining department error (Monolit plugin): " + ex.Message);
            }
            return model;
        }

        public override Type GetControlPanelType()
        {
            return monolitControl.GetType();
        }

        private static DateTime GetServerDateTime(SqlConnection monolitConnection)
        {
            var dbData = new ImportedData();
            // Runs a one-row query whose result fills the typed ServerInfo table of ImportedData.
            var adapter = new SqlDataAdapter(
               "SELECT GETDATE () AS ServerDateTime",
                monolitConnection
                );

            adapter.Fill(dbData.ServerInfo);
            // GETDATE() always returns exactly one row, so Rows[0] exists.
            return ((ImportedData.ServerInfoRow)dbData.ServerInfo.Rows[0]).ServerDateTime;
        }
    }
}
