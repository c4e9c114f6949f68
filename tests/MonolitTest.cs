using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using netDumbster.smtp;
using NPOI.HSSF.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Integration.Monolit.Tests
{
    /// <summary>
    /// The servers of the whole run: the SQL Server stand-in on a fresh SQLite file in a temp folder
    /// (also the host's working folder, where the uploads land), a local SMTP server, and the
    /// plug-in's log kept in memory.
    /// </summary>
    public sealed class MonolitServers : IDisposable
    {
        private readonly Process sqlServer;

        public MonolitServers()
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "monolit-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.SetCurrentDirectory(Folder);
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Monolit.slnx")))
            {
                root = root.Parent;
            }
            var serverFile = new DirectoryInfo(Path.Combine(root.FullName, "stubs", "SqlServer", "bin"))
                .GetFiles("SqlServer.dll", SearchOption.AllDirectories).Where(f => f.Directory.Name == "net10.0")
                .OrderBy(f => f.LastWriteTimeUtc).Last();
            sqlServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverFile.FullName}\" 0 \"{Path.Combine(Folder, "monolit.db")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            do
            {
                line = sqlServer.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The SQL Server stand-in did not start.");
            }
            while (!line.StartsWith("listening on "));
            SqlPort = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
            Smtp = SimpleSmtpServer.Start();
            var hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            hierarchy.Root.AddAppender(Log);
            hierarchy.Configured = true;
        }

        public string Folder { get; }

        public int SqlPort { get; }

        public SimpleSmtpServer Smtp { get; }

        public MemoryAppender Log { get; } = new MemoryAppender();

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            sqlServer.Kill();
            sqlServer.WaitForExit();
            Smtp.Stop();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Monolit")]
    public class MonolitCollection : ICollectionFixture<MonolitServers>
    {
    }

    /// <summary>
    /// A test as the host joins the plug-in: empty Monolit tables but for the exchange mappings, the
    /// plug-in's stored values reset, a new plug-in with settings pointing at the servers.
    /// </summary>
    [Collection("Monolit")]
    public abstract class MonolitTest : IDisposable
    {
        protected const string CompanyTree = "CompanyTree";
        private readonly List<Form> forms = new List<Form>();
        private System.Windows.Forms.Timer dialogTimer;

        protected MonolitTest(MonolitServers servers)
        {
            Servers = servers;
            foreach (var table in new[] { "ClassUpdateLog", "Company", "Address", "Tree", "TreeElement", "Ware", "Unit",
                "BraratroDocumentHeader", "BraratroDocumentLines", "BraratroAllowedSuppliers", "BraratroStoreMapping" })
            {
                Sql("DELETE FROM " + table);
            }
            Insert("BraratroAllowedSuppliers", "SUP1", "C1");
            Insert("BraratroAllowedSuppliers", "SUP2", "C2");
            Insert("BraratroAllowedSuppliers", "SUP3", "C3");
            Insert("BraratroAllowedSuppliers", null, "C4");
            Insert("BraratroStoreMapping", "REST1", "R1", "Основной склад");
            // The stored values are taken out of the file itself: after removing a key that is not there, Mono's
            // Configuration.Save drops the whole appSettings section.
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            var config = new XmlDocument();
            config.Load(configFile);
            foreach (XmlNode setting in config.SelectNodes("/configuration/appSettings/add[starts-with(@key, 'Monolit')]"))
            {
                setting.ParentNode.RemoveChild(setting);
            }
            config.Save(configFile);
            servers.Smtp.ClearReceivedEmail();
            servers.Log.Clear();
            Plugin = new MonolitPlugin();
            Plugin.LoadSettings(SettingsXml());
        }

        protected MonolitServers Servers { get; }

        protected MonolitPlugin Plugin { get; }

        /// <summary>The texts of the message boxes shown, each closed as it came up.</summary>
        protected List<string> Messages { get; } = new List<string>();

        /// <summary>The file that the open file dialog picks.</summary>
        protected string FileToOpen { get; set; }

        protected static Guid Id(string tail) => Guid.Parse("00000000-0000-0000-0000-00000000" + tail);

        protected string SettingsXml(string emailTo = "office@example.org", string host = "127.0.0.1", int port = 0) =>
            $"<settings><monolit SqlServer=\"127.0.0.1,{Servers.SqlPort}\" DataBase=\"Monolit\" IntegratedSecurity=\"false\" " +
            "Login=\"sa\" Password=\"monolit\" EmailFrom=\"monolit@example.org\" " +
            $"EmailToOne=\"{emailTo}\" EmailToSecond=\"copy@example.org\" Host=\"{host}\" HostPort=\"{(port == 0 ? Servers.Smtp.Configuration.Port : port)}\" " +
            "UseDefaultCredentials=\"false\" CredentialLogin=\"\" CredentialPassword=\"\" EnableSSL=\"false\" FlushingInvoiceCount=\"1\" /></settings>";

        /// <summary>
        /// A department R1 with the stores "Основной склад" and "Бар", the supplier SUP1, its OUTER product
        /// W1 priced against the own product 101 in the container "уп" (and the given further items), and the
        /// given entities and mappings.
        /// </summary>
        protected static void WriteBackOffice(string entities = "", string mappings = "", string server = "<Server Connected=\"true\"><CurrentNode Chain=\"false\" /></Server>",
            string priceListItems = "", string documentTime = "09:00")
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackOffice.xml"),
                $@"<BackOffice Edition=""Local""><Company CompanyName=""Ресторанная группа"" DocumentDefaultTime=""{documentTime}"" />{server}<Entities>
<MeasureUnit Id=""{Id("a001")}"" MainUnit=""true""><Name>кг</Name><FullName>килограмм</FullName></MeasureUnit>
<Department Id=""{Id("d001")}"" DepartmentId=""R1""><Name>Ресторан на Невском</Name></Department>
<Store Id=""{Id("5001")}"" Code=""1"" ParentDepartmentId=""{Id("d001")}""><Name>Основной склад</Name></Store>
<Store Id=""{Id("5002")}"" Code=""2"" ParentDepartmentId=""{Id("d001")}""><Name>Бар</Name></Store>
<User Id=""{Id("e001")}"" Code=""SUP1"" Supplier=""true""><Name>ООО Молочник</Name></User>
<Product Id=""{Id("f001")}"" Num=""W1"" Type=""OUTER""><Name>Молоко 3,2%</Name></Product>
<Product Id=""{Id("f101")}"" Num=""101"" Type=""GOODS"" MainUnitId=""{Id("a001")}""><Name>Молоко</Name><Containers><Container Id=""{Id("c001")}"" Name=""уп"" Count=""1"" /></Containers></Product>
<SupplierPriceList Id=""{Id("b001")}"" SupplierId=""{Id("e001")}"" DateFrom=""2020-01-01"" DateTo=""2030-12-31""><Items><SupplierPriceListItem SupplierProductId=""{Id("f001")}"" NativeProductId=""{Id("f101")}"" ContainerId=""{Id("c001")}"" />{priceListItems}</Items></SupplierPriceList>
{entities}</Entities><Mappings>{mappings}</Mappings></BackOffice>");
        }

        protected static string Mapping(string entityType, string nativeTail, string externalId) =>
            $"<MappingElement Id=\"{Guid.NewGuid()}\" TransferType=\"MonolitIntegration\" EntityType=\"{entityType}\" NativeElementId=\"{Id(nativeTail)}\" ExternalElementId=\"{externalId}\" />";

        /// <summary>The back-office entity that the plug-in mapped to the Monolit id, or null.</summary>
        protected static T Imported<T>(string externalId) where T : PersistedEntity
        {
            var mapping = EntityManager.INSTANCE.Data.Mappings.SingleOrDefault(m => m.EntityType == typeof(T).Name && m.ExternalElementId == externalId);
            return mapping == null ? null : EntityManager.INSTANCE.Get<T>(mapping.NativeElementId);
        }

        protected static IncomingInvoice Invoice(string incomingNumber) =>
            EntityManager.INSTANCE.GetAll<IncomingInvoice>().SingleOrDefault(i => i.IncomingDocumentNumber == incomingNumber);

        protected static string StoredSetting(string key) =>
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;

        protected string ConnectionString() =>
            (string)typeof(MonolitPlugin).GetField("monolitConnectionString", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);

        /// <summary>Executes the statement with the values as @p0, @p1, ...; gives the first column of the rows read.</summary>
        protected List<object> Sql(string statement, params object[] values)
        {
            var rows = new List<object>();
            using (var connection = new SqlConnection($"Data Source=127.0.0.1,{Servers.SqlPort};Initial Catalog=Monolit;User ID=sa;Password=monolit"))
            using (var command = new SqlCommand(statement, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetValue(0));
                    }
                }
            }
            return rows;
        }

        protected void Insert(string table, params object[] values) =>
            Sql($"INSERT INTO {table} VALUES ({string.Join(", ", values.Select((value, i) => "@p" + i))})", values);

        protected List<long> DoneRows() =>
            Sql("SELECT RowId FROM BraratroDocumentHeader WHERE IsDone = @p0 ORDER BY RowId", 1).Select(Convert.ToInt64).ToList();

        protected void LogChange(string elementId, int opCode, string time, string treeObject = "WareTree") =>
            Insert("ClassUpdateLog", elementId, opCode, DateTime.Parse(time, CultureInfo.InvariantCulture),
                treeObject, treeObject == CompanyTree ? "CompanyType" : "WareTree", treeObject == CompanyTree ? "02" : "0101");

        /// <summary>A ware of the despatch unit U1 in the group of the tree element, and its change.</summary>
        protected void AddWare(string wareId, string treeIntId, string name, int opCode, string time)
        {
            Insert("Ware", wareId, "U1", "Описание: " + name, "U1", name, "Ware", name, name + " (en)");
            Insert("TreeElement", treeIntId, wareId);
            LogChange(wareId, opCode, time);
        }

        /// <summary>The goods group tree 01 with 0101 and the tree 02, the ware W1 in 0101, the company C1.</summary>
        protected void AddSampleData()
        {
            Insert("Tree", "01", null, "Продукты", "WareTree", "WareTree", "1");
            Insert("Tree", "0101", "01", "Молочные продукты", "WareTree", "WareTree", "2");
            Insert("Tree", "02", null, "Хозтовары", "WareTree", "WareTree", "3");
            Insert("Unit", "U1", "уп");
            AddWare("W1", "2", "Молоко 3,2%", 1, "2026-01-10 08:00");
            Insert("Address", "A1", "Санкт-Петербург, Невский пр., 1");
            Insert("Company", "C1", "Поставка по вторникам", "ООО Молочник", null, null, "M1", "+7 812 000-00-00", "7800000000", "780001001", "A1");
            LogChange("C1", 1, "2026-01-10 08:00", CompanyTree);
        }

        /// <summary>An invoice of 2026-01-12 with one line: 2 × W1 at 100 with VAT 20.</summary>
        protected void AddInvoice(long rowId, string docNo, string isDeleted = "0", string sender = "C1", decimal? total = 200, decimal? nds = 20,
            int isMya = 0, string restaurant = "REST1", string unit = "уп", string wareId = "W1")
        {
            var loadDate = new DateTime(2026, 1, 12, 10, 0, 0);
            Insert("BraratroDocumentHeader", rowId, loadDate.Date, docNo, "D" + rowId, isMya, isDeleted, loadDate, restaurant, sender, total, nds, 0);
            Insert("BraratroDocumentLines", rowId, docNo, loadDate, 20m, 2m, unit, 100m, wareId, "Молоко 3,2%");
        }

        /// <summary>The mails the plug-in queued (it logs each), once the SMTP server has them all, by subject.</summary>
        protected List<SmtpMessage> SentMails()
        {
            var queued = Servers.Log.GetEvents().Count(e => e.RenderedMessage.StartsWith("Отправка сообщения"));
            PumpUntil(() => Servers.Smtp.ReceivedEmailCount >= queued);
            return Servers.Smtp.ReceivedEmail.OrderBy(m => m.Subject, StringComparer.Ordinal).ToList();
        }

        /// <summary>"[ERROR-20] (1), REST1" of a notice mail's subject.</summary>
        protected static string Notice(SmtpMessage mail) => Regex.Match(mail.Subject, @"\[.*\] \(\d+\), \S+").Value;

        protected static void PumpUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "Timed out.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The control panel in a shown window, with its Plugin set, as the host shows it; message boxes
        /// and file dialogs that come up are answered.
        /// </summary>
        protected MonolitControl ShowPanel()
        {
            var panel = (Control)Activator.CreateInstance(Plugin.GetControlPanelType());
            ((IPluginControl)panel).Plugin = Plugin;
            Show(new Form(), panel);
            dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
            dialogTimer.Tick += AnswerDialogs;
            dialogTimer.Start();
            return (MonolitControl)panel;
        }

        protected T Find<T>(string name) where T : Control => (T)forms[0].Controls.Find(name, true).Single();

        protected void Click(string buttonName) => Find<Button>(buttonName).PerformClick();

        /// <summary>Clicks a button of the panel that runs the export and waits until the run stopped.</summary>
        protected void RunFromPanel(string buttonName)
        {
            var stopped = new ManualResetEventSlim();
            Plugin.ProcessStopped += (sender, e) => stopped.Set();
            Click(buttonName);
            PumpUntil(() => stopped.IsSet);
        }

        /// <summary>The host's settings form: the settings loaded from the XML in a property grid.</summary>
        protected MonolitIntegratinSettings OpenPropertiesForm(string settingsXml, out PropertyGrid grid)
        {
            var settings = (MonolitIntegratinSettings)Activator.CreateInstance(Plugin.Settings.GetType());
            settings.Load(settingsXml);
            grid = new PropertyGrid { Name = "PropertyGrid", Dock = DockStyle.Fill, SelectedObject = settings };
            Show(new Form { Name = "PropertiesForm" }, grid);
            return settings;
        }

        private void Show(Form form, Control content)
        {
            form.Controls.Add(content);
            form.Show();
            forms.Add(form);
        }

        /// <summary>Under Mono a message box is a MessageBoxForm and a file dialog a DialogForm.</summary>
        private void AnswerDialogs(object sender, EventArgs e)
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    form.Close();
                }
                else if (form.GetType().Name == "DialogForm")
                {
                    form.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = FileToOpen;
                    form.AcceptButton.PerformClick();
                }
            }
        }

        /// <summary>An .xls template whose first column holds the given ids (null: an empty cell).</summary>
        protected string WriteTemplate(params string[] ids)
        {
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Остатки");
            for (var i = 0; i < ids.Length; i++)
            {
                if (ids[i] != null)
                {
                    sheet.CreateRow(i).CreateCell(0).SetCellValue(ids[i]);
                }
            }
            var path = Path.Combine(Servers.Folder, "template.xls");
            using (var stream = File.Create(path))
            {
                workbook.Write(stream);
            }
            return path;
        }

        /// <summary>The numbers in column 5 of the first rows of an .xls file (null: none).</summary>
        protected static double?[] Column5(string path, int rows)
        {
            using (var stream = File.OpenRead(path))
            {
                var sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                return Enumerable.Range(0, rows).Select(i => sheet.GetRow(i)?.GetCell(4)?.NumericCellValue).ToArray();
            }
        }

        /// <summary>A valid invoice of the store, bringing 5 of the supplier's product W1.</summary>
        protected static string BalanceInvoice =>
            $"<IncomingInvoice Id=\"{Id("1001")}\" Date=\"2026-01-12T09:00:00\" Status=\"VALID\" StoreId=\"{Id("5001")}\" IncomingDocumentNumber=\"N-1\">" +
            $"<Records><InvoiceRecord SupplierProductId=\"{Id("f001")}\" StoreId=\"{Id("5001")}\" PackageAmount=\"5\" /></Records></IncomingInvoice>";

        public void Dispose()
        {
            SentMails();
            dialogTimer?.Dispose();
            foreach (var form in forms)
            {
                form.Dispose();
            }
        }
    }
}
