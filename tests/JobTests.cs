/*
 * Tests that drive the plug-in as its host would. Each test seeds back-office data and Monolit
 * rows through helpers of MonolitTest, then calls one entry point: the properties form,
 * Plugin.Start, a panel button, ForcedRunProcess or the upload. It then checks what that entry
 * point left behind, such as entities in EntityManager, stored settings, sent mails, shown
 * messages and written files. The static pluginId is shared by all tests, so each Start call gets
 * an id that no earlier call in the same process has used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Xml;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Data;
using DevExpress.XtraEditors;
using Xunit;

namespace Brarovo.Integration.Monolit.Tests
{
    /// <summary>One test a job of the plug-in, each as the host joins it.</summary>
    public class JobTests : MonolitTest
    {
        /// <summary>
        /// Tests take the next value with ++ before calling Start, so the remoting URI "IPlugin" +
        /// id checked in the IPC test is new on each call.
        /// </summary>
        private static int pluginId = 100;

        public JobTests(MonolitServers servers) : base(servers)
        {
        }

        [Fact]
        public void SettingsEditedInTheHostsFormAreSavedAndLoadedIntoTheConnectionString()
        {
            var original = new XmlDocument();
            original.LoadXml(SettingsXml());
            var settings = OpenPropertiesForm(original.OuterXml, out var grid);
            // Climbs from the selected item to the root so that Items walks the whole grid,
            // including nested categories, and not only the selected item's category.
            var root = grid.SelectedGridItem;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            // Yields the item first, then all of its descendants, depth first.
            IEnumerable<GridItem> Items(GridItem item) => new[] { item }.Concat(item.GridItems.Cast<GridItem>().SelectMany(Items));
            var shown = Items(root).Where(i => i.PropertyDescriptor != null).ToList();
            Assert.DoesNotContain(shown, i => i.PropertyDescriptor.Name == "FlushingInvoiceCount");
            // Sets the server through the property descriptor, the way the grid writes an edited
            // cell into the settings object.
            shown.Single(i => i.Label == "Сервер Монолит").PropertyDescriptor.SetValue(settings, "monolit-db,1433");

            var saved = new XmlDocument();
            saved.LoadXml("<settings><monolit /></settings>");
            settings.Save(saved.DocumentElement);
            Plugin.LoadSettings(saved.OuterXml);

            // Sorts the attributes by name and masks the SqlServer value, which is the only one
            // edited. Every other attribute must come through save and load with its value
            // unchanged, and no attribute may be added or lost.
            string Attributes(XmlDocument document) => string.Join(" ", document.DocumentElement["monolit"].Attributes.Cast<XmlAttribute>()
                .Select(a => a.Name + "=" + (a.Name == "SqlServer" ? "?" : a.Value)).OrderBy(a => a, StringComparer.Ordinal));
            Assert.Equal(Attributes(original), Attributes(saved));
            Assert.Equal("Data source=monolit-db,1433;Initial Catalog=Monolit;Integrated Security=false;User ID=sa;Password=monolit", ConnectionString());
        }

        [Fact]
        public void StartInTheHostSetsTheEditionRegistersForIpcAndFillsThePanel()
        {
            // The deleted department "Закрыт" must not appear among the combo items checked below,
            // which hold only one name.
            WriteBackOffice($"<Department Id=\"{Id("d002")}\" DepartmentId=\"R2\" Deleted=\"true\"><Name>Закрыт</Name></Department>",
                server: "<Server Connected=\"true\"><CurrentNode Chain=\"false\" /><ChainNode Chain=\"true\" /></Server>");
            // Starts from Local so that the assertion of Network shows that Start changed the
            // edition from the server nodes.
            Edition.CurrentEdition = BackVisualizationMode.Local;
            Plugin.TemplateFilePath = "/srv/template.xls";
            Plugin.CheckUnit = false;
            var id = ++pluginId;

            Plugin.Start(id, TimeSpan.FromHours(1));
            ShowPanel();

            Assert.Equal(BackVisualizationMode.Network, Edition.CurrentEdition);
            Assert.Contains(RemotingConfiguration.GetRegisteredWellKnownServiceTypes(), t => t.ObjectUri == "IPlugin" + id && t.ObjectType == typeof(MonolitPlugin));
            Assert.Equal(new[] { "Ресторан на Невском" }, Find<ComboBoxEdit>("comboBoxDepartment").Items.Cast<object>().Select(d => d.ToString()));
            Assert.Equal("/srv/template.xls", Find<ButtonEdit>("buttonEditTemplate").Text);
            Assert.False(Find<CheckEdit>("checkEditUnit").Checked);
        }

        /// <summary>
        /// Case by case: connected with a chain CurrentNode gives Network; connected with both
        /// nodes non-chain gives Local even from Network; not connected leaves the previous Local
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("<Server Connected=\"true\"><CurrentNode Chain=\"true\" /></Server>", BackVisualizationMode.Local, BackVisualizationMode.Network)]
        [InlineData("<Server Connected=\"true\"><CurrentNode Chain=\"false\" /><ChainNode Chain=\"false\" /></Server>", BackVisualizationMode.Network, BackVisualizationMode.Local)]
        [InlineData("<Server Connected=\"false\"><CurrentNode Chain=\"true\" /></Server>", BackVisualizationMode.Local, BackVisualizationMode.Local)]
        public void StartTakesTheEditionFromTheServerNodesOnlyWhenConnected(string server, BackVisualizationMode before, BackVisualizationMode expected)
        {
            WriteBackOffice(server: server);
            Edition.CurrentEdition = before;

            Plugin.Start(++pluginId, TimeSpan.FromHours(1));

            Assert.Equal(expected, Edition.CurrentEdition);
        }

        [Fact]
        public void ChangedDataExportImportsGroupsGoodsSuppliersAndInvoicesAndStoresTheServerTime()
        {
            WriteBackOffice();
            AddSampleData();
            // W2's time lies before the LastUpdateTime set below, and the test expects W2 not to
            // be imported, while W1 from the sample data is.
            AddWare("W2", "2", "Кефир", 1, "2026-01-01 08:00");
            AddInvoice(1, "N-1");
            Plugin.LastUpdateTime = new DateTime(2026, 1, 5);
            ShowPanel();
            // Set one second back to leave slack for a stored time that has less than millisecond
            // precision.
            var started = DateTime.Now.AddSeconds(-1);

            RunFromPanel("buttonStrart");

            var groups = EntityManager.INSTANCE.GetAll<ProductGroup>();
            Assert.Equal(new[] { "01", "0101" }, groups.Select(g => g.Num));
            Assert.Equal(groups[0].Id, groups[1].ParentId);
            var ware = Imported<Product>("W1");
            Assert.Equal((Id("f001"), "Молоко 3,2%", ProductType.OUTER), (ware.Id, ware.NameLocal, ware.Type));
            Assert.Null(Imported<Product>("W2"));
            var supplier = Imported<User>("C1");
            Assert.Equal((true, "ООО Молочник", "+7 812 000-00-00"), (supplier.Supplier, supplier.NameLocal, supplier.Phone));
            var invoice = Invoice("N-1");
            Assert.Equal((new DateTime(2026, 1, 12, 9, 0, 0), "D1", Id("e001"), Id("5001"), 200m, 20m),
                (invoice.Date, invoice.DocumentNumber, invoice.SupplierId, invoice.StoreId, invoice.Sum, invoice.NdsSum));
            Assert.Equal(new long[] { 1 }, DoneRows());
            var stored = Convert.ToDateTime(StoredSetting("MonolitLastUpdateDataTime"));
            Assert.InRange(stored, started, DateTime.Now);
        }

        [Fact]
        public void FullExportResetsTheLastUpdateTimeAndImportsTheWholeChangeLog()
        {
            WriteBackOffice();
            AddSampleData();
            // LastUpdateTime is set after the sample data's changes, so W1 and C1 are imported
            // only if the full export resets that time first.
            Plugin.LastUpdateTime = new DateTime(2026, 6, 1);
            ShowPanel();
            var started = DateTime.Now.AddSeconds(-1);

            RunFromPanel("buttonStrartFull");

            Assert.NotNull(Imported<Product>("W1"));
            Assert.NotNull(Imported<User>("C1"));
            Assert.InRange(Convert.ToDateTime(StoredSetting("MonolitLastUpdateDataTime")), started, DateTime.Now);
        }

        [Fact]
        public void InvoiceResultAndErrorNoticesAreMailedToBothRecipients()
        {
            WriteBackOffice();
            AddInvoice(1, "N-1");
            // N-2's total of 150 gives the ERROR-20 mail whose body names N-2 and that total. N-1
            // is listed in the INFO-23 mail.
            AddInvoice(2, "N-2", total: 150);

            Plugin.ForcedRunProcess();

            var mails = SentMails();
            Assert.Equal(new[] { "[ERROR-20] (1), REST1", "[INFO-23] (1), ALL" }, mails.Select(Notice));
            Assert.Equal("Ресторанная группа: [ERROR-20] (1), REST1 - Экспорт накладных из Монолита в Chain.", mails[0].Subject);
            Assert.All(mails, m => Assert.Equal(new[] { "office@example.org", "copy@example.org" }, m.ToAddresses.Select(a => a.Address)));
            Assert.Equal("monolit@example.org", mails[0].FromAddress.Address);
            Assert.Contains("Общая сумма по накладной в Монолите \"150", mails[0].MessageParts[0].BodyData);
            Assert.Contains("DocNo: N-2", mails[0].MessageParts[0].BodyData);
            Assert.Contains("REST1 - 1: N-1 (C)", mails[1].MessageParts[0].BodyData);
        }

        [Fact]
        public void TestMailGoesOutWithTheOpenFormsOrTheSavedSettingsAndFailuresAreShown()
        {
            WriteBackOffice();
            ShowPanel();
            // Opens and stops a listener to get a loopback port with nothing listening, so the
            // fourth test mail fails to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The clicks run in order: saved settings (office@…), then the open form (edited@…),
            // then an empty host, which gives the required-fields message, then the closed port,
            // which gives a failure text. That makes four messages and two received mails.
            Click("simpleButtonEmailTest");
            var settings = OpenPropertiesForm(SettingsXml(emailTo: "edited@example.org"), out _);
            Click("simpleButtonEmailTest");
            settings.Host = "";
            Click("simpleButtonEmailTest");
            settings.Host = "127.0.0.1";
            settings.HostPort = closedPort;
            Click("simpleButtonEmailTest");

            // Sorted, so the check does not depend on the order in which the SMTP server received
            // the mails.
            Assert.Equal(new[] { "edited@example.org", "office@example.org" }, Servers.Smtp.ReceivedEmail.Select(m => m.ToAddresses[0].Address).OrderBy(a => a));
            Assert.Equal("Тестовая отправка уведомления!", Servers.Smtp.ReceivedEmail[0].Subject);
            Assert.Equal(4, Messages.Count);
            Assert.Equal("Сообщение было отправлено, проверьте, что тестовое сообщение было доставлено.", Messages[0]);
            Assert.Equal(Messages[0], Messages[1]);
            Assert.Equal("Не все обязательные поля заданы. Проверьте настройки.", Messages[2]);
            Assert.EndsWith(" Проверьте настройки.", Messages[3]);
        }

        [Fact]
        public void UnitCheckToggledInThePanelIsStoredAndDecidesTheLineMatching()
        {
            WriteBackOffice();
            AddInvoice(1, "N-1", unit: "шт");
            ShowPanel();

            // With the unit check on, the invoice with unit "шт" is rejected with ERROR-14 and not
            // imported. After unchecking, the same invoice is imported with PackageAmount 2.
            Plugin.ForcedRunProcess();
            Assert.Equal("True", StoredSetting("MonolitCheckUnit"));
            Assert.Equal(new[] { "[ERROR-14] (1), REST1" }, SentMails().Select(Notice));
            Assert.Null(Invoice("N-1"));

            Find<CheckEdit>("checkEditUnit").Checked = false;
            Plugin.ForcedRunProcess();
            Assert.Equal("False", StoredSetting("MonolitCheckUnit"));
            Assert.Equal(2m, Invoice("N-1").Records.Single().PackageAmount);
            Assert.Equal(new long[] { 1 }, DoneRows());
        }

        [Fact]
        public void StoreBalanceUploadWritesTheBalancesIntoACopyOfThePickedTemplateForEachStore()
        {
            WriteBackOffice(BalanceInvoice, Mapping("Product", "f001", "W1"));
            FileToOpen = WriteTemplate("W1", "W9");
            ShowPanel();

            // Clicks the ButtonEdit's inner button, which takes FileToOpen as the picked template.
            // The test expects that path to be stored afterwards.
            Find<ButtonEdit>("buttonEditTemplate").Controls.OfType<Button>().Single().PerformClick();
            Find<ComboBoxEdit>("comboBoxDepartment").SelectedIndex = 0;
            Click("buttonUpload");
            // The upload reports through a message box only when it finishes, so the test pumps
            // until that one message has appeared.
            PumpUntil(() => Messages.Count == 1);

            var lines = Messages[0].Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.Equal("Данные успешно выгружены в файл(ы):", lines[0]);
            Assert.Contains("MonolitUploadData\\Основной_склад_", lines[1]);
            // Column 5 of the first store's file holds 5 for the mapped W1 and nothing for W9. The
            // second store's file holds nothing for either.
            Assert.Equal(new double?[] { 5, null }, Column5(lines[1], 2));
            Assert.Contains("MonolitUploadData\\Бар_", lines[2]);
            Assert.Equal(new double?[] { null, null }, Column5(lines[2], 2));
            Assert.Equal(FileToOpen, StoredSetting("MonolitTemlateFilePath"));
        }
    }
}
