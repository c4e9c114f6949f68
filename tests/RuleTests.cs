/*
 * Each test writes a back-office file, seeds Monolit rows through the base class helpers, runs the
 * plug-in once or twice (directly or from its panel), and then checks the created entities, the
 * rows marked done, the notice mails and the message boxes. Test classes get fresh Monolit tables,
 * reset stored values and a new plug-in through the base constructor, so no test depends on
 * another's data.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using DevExpress.XtraEditors;
using Xunit;

namespace Brarovo.Integration.Monolit.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : MonolitTest
    {
        public RuleTests(MonolitServers servers) : base(servers)
        {
        }

        /// <summary>
        /// Each row changes one field of the otherwise valid invoice from AddInvoice. A deleted
        /// flag of "x" expects code 2, sender C5 (no allowed-supplier row) 4, C2 (no such
        /// back-office user) 5, C3 (its user written as deleted below) 6, C4 (allowed-supplier row
        /// with a null code) 7, ware W9 (not in the price list) 16, a null total 19, total 150
        /// against 2 × 100 = 200 20, and VAT 15 against the line's 20 21.
        /// </summary>
        [Theory]
        [InlineData("x", "C1", 200, 20, "W1", 2)]
        [InlineData("0", "C5", 200, 20, "W1", 4)]
        [InlineData("0", "C2", 200, 20, "W1", 5)]
        [InlineData("0", "C3", 200, 20, "W1", 6)]
        [InlineData("0", "C4", 200, 20, "W1", 7)]
        [InlineData("0", "C1", 200, 20, "W9", 16)]
        [InlineData("0", "C1", null, 20, "W1", 19)]
        [InlineData("0", "C1", 150, 20, "W1", 20)]
        [InlineData("0", "C1", 200, 15, "W1", 21)]
        public void AnInvoiceRowThatFailsACheckIsMailedAsAnErrorAndLeftUndone(string isDeleted, string sender, int? total, int nds, string wareId, int code)
        {
            // SUP3 exists only for the C3 case; the other cases ignore it.
            WriteBackOffice($"<User Id=\"{Id("e003")}\" Code=\"SUP3\" Supplier=\"true\" Deleted=\"true\"><Name>ООО Закрыто</Name></User>");
            AddInvoice(1, "N-1", isDeleted, sender, total, nds, wareId: wareId);

            Plugin.ForcedRunProcess();

            // Exactly one mail is expected, so a check must stop the row before any success notice
            // is sent.
            Assert.Equal(new[] { $"[ERROR-{code}] (1), REST1" }, SentMails().Select(Notice));
            Assert.Empty(DoneRows());
            Assert.Null(Invoice("N-1"));
        }

        /// <summary>
        /// The two stores coded below 1000 are 5001 (code 1) and 5002 (code 2). The mapping name is
        /// matched without regard to case. For isMya 1 the other of the two is taken, 5002. A store
        /// coded 1200 is not matched even by its exact name and gives code 11.
        /// </summary>
        [Theory]
        [InlineData(0, "основной СКЛАД", "5001")]
        [InlineData(1, "Основной склад", "5002")]
        [InlineData(0, "Склад 1200", null)]
        public void TheStoreIsTheOneNamedInTheMappingOrForIsMyaTheOtherOfTwoStoresCodedBelow1000(int isMya, string storeName, string storeTail)
        {
            WriteBackOffice($"<Store Id=\"{Id("5003")}\" Code=\"1200\" ParentDepartmentId=\"{Id("d001")}\"><Name>Склад 1200</Name></Store>");
            Insert("BraratroStoreMapping", "REST3", "R1", storeName);
            AddInvoice(1, "N-1", isMya: isMya, restaurant: "REST3");

            Plugin.ForcedRunProcess();

            var store = storeTail == null ? (Guid?)null : Id(storeTail);
            // Header and record are both checked, because each carries its own StoreId.
            Assert.Equal(store, Invoice("N-1")?.StoreId);
            Assert.Equal(store, Invoice("N-1")?.Records.Single().StoreId);
            // On success the expected notice names ALL, not the restaurant.
            Assert.Equal(store == null ? new[] { "[ERROR-11] (1), REST3" } : new[] { "[INFO-23] (1), ALL" }, SentMails().Select(Notice));
        }

        /// <summary>
        /// SUP2 is a supplier but has no price list, since the only price list belongs to e001.
        /// </summary>
        [Fact]
        public void EachInvoiceOfASupplierWithoutAPriceListIsMailedAsUnrelatedWares()
        {
            WriteBackOffice($"<User Id=\"{Id("e002")}\" Code=\"SUP2\" Supplier=\"true\"><Name>ООО Второй</Name></User>");
            Insert("BraratroStoreMapping", "REST2", "R1", "Бар");
            AddInvoice(1, "N-1", sender: "C2");
            AddInvoice(2, "N-2", sender: "C2", restaurant: "REST2");

            Plugin.ForcedRunProcess();

            // The two rows get two separate mails, ordered by subject, because REST1 and REST2
            // differ.
            Assert.Equal(new[] { "[ERROR-15] (1), REST1", "[ERROR-15] (1), REST2" }, SentMails().Select(Notice));
            Assert.Empty(DoneRows());
        }

        [Fact]
        public void AnInvoiceThatCannotBeBuiltIsMailedAsASystemErrorAndLeftUndone()
        {
            // The only change from the passing setup is the one-digit hour in DocumentDefaultTime,
            // which makes the invoice fail to build.
            WriteBackOffice(documentTime: "9:00");
            AddInvoice(1, "N-1");

            Plugin.ForcedRunProcess();

            Assert.StartsWith("[ERROR-100] ", Notice(Assert.Single(SentMails())));
            Assert.Empty(DoneRows());
        }

        [Fact]
        public void WithTheUnitCheckALaterPriceListItemInTheLinesUnitIsTaken()
        {
            // The added item maps the same supplier product to 101 with no container. The line's
            // unit "кг" is 101's main unit, so the line amount 2 passes through unchanged.
            WriteBackOffice(priceListItems: $"<SupplierPriceListItem SupplierProductId=\"{Id("f001")}\" NativeProductId=\"{Id("f101")}\" />");
            AddInvoice(1, "N-1", unit: "кг");

            Plugin.ForcedRunProcess();

            Assert.Equal(2m, Invoice("N-1").Records.Single().PackageAmount);
            Assert.Equal(new long[] { 1 }, DoneRows());
        }

        [Fact]
        public void UnmappedRestaurantsGetOneSummaryWarningAndTheirRowsStayUndone()
        {
            WriteBackOffice();
            AddInvoice(1, "N-1", restaurant: "REST8");
            AddInvoice(2, "N-2", restaurant: "REST9");
            AddInvoice(3, "N-3", restaurant: "REST9");

            Plugin.ForcedRunProcess();

            // Three unmapped rows across two restaurants give one mail, not one per row or per
            // restaurant.
            var mail = Assert.Single(SentMails());
            Assert.Equal("[INFO-13] (1), ALL", Notice(mail));
            Assert.Contains("нет соответствия для 2 ресторана(ов): \"REST8, REST9\"", mail.MessageParts[0].BodyData);
            Assert.Empty(DoneRows());
        }

        /// <summary>
        /// Row 1 fails on the "x" flag; row 2 of REST1 is then not processed at all. REST2's row 3
        /// still goes through into Бар.
        /// </summary>
        [Fact]
        public void AFailedRowStopsTheLaterRowsOfItsRestaurantOnly()
        {
            WriteBackOffice();
            Insert("BraratroStoreMapping", "REST2", "R1", "Бар");
            AddInvoice(1, "N-1", isDeleted: "x");
            AddInvoice(2, "N-2");
            AddInvoice(3, "N-3", restaurant: "REST2");

            Plugin.ForcedRunProcess();

            Assert.Equal(new long[] { 3 }, DoneRows());
            Assert.Null(Invoice("N-2"));
            Assert.Equal(Id("5002"), Invoice("N-3").StoreId);
        }

        [Fact]
        public void ADeletedDocumentRemovesTheCreatedOneAndARowWhoseSaveFailedStaysUndone()
        {
            WriteBackOffice();
            AddInvoice(1, "N-1");
            // The first run creates N-1 so that the deleted row 2 has something to remove.
            Plugin.ForcedRunProcess();
            Assert.NotNull(Invoice("N-1"));
            // Sender C5 would fail a normal row, yet this deletion is still expected to succeed.
            // Row 3 deletes N-7, which was never created.
            AddInvoice(2, "N-1", isDeleted: "1", sender: "C5");
            AddInvoice(3, "N-7", isDeleted: "1");

            Plugin.ForcedRunProcess();

            Assert.Null(Invoice("N-1"));
            Assert.Equal(new long[] { 1, 2 }, DoneRows());
            var mails = SentMails();
            // The mail server is not cleared between runs, so the first run's INFO-23 mail is
            // still counted here.
            Assert.Equal(new[] { "[ERROR-25] (1), ALL", "[INFO-23] (1), ALL", "[INFO-23] (1), ALL" }, mails.Select(Notice));
            Assert.Contains("Не удалось обработать накладные, RowId(s): 3 (D).", mails[0].MessageParts[0].BodyData);
            Assert.Contains(mails, m => m.MessageParts[0].BodyData.Contains("REST1 - 1: N-1 (D)"));
        }

        /// <summary>
        /// W1 gets op 3 a day after its op 1, so the newest change deletes it. W4's op 2 at 11:00
        /// beats its op 3 at 10:00, so it is updated, not deleted. W6 is mapped with op 3 and is
        /// deleted. W5 is new. W2 (in tree 02) and W3 (matching an unmapped own GOODS product) are
        /// not imported.
        /// </summary>
        [Fact]
        public void WareExportTakesTheNewestChangeAndPassesRefusesDeletesAndSkipsUnchangedWares()
        {
            WriteBackOffice($"<Product Id=\"{Id("f003")}\" Num=\"W3\" Type=\"GOODS\"><Name>Своё блюдо</Name></Product>" +
                $"<Product Id=\"{Id("f004")}\" Num=\"W4\" Type=\"OUTER\"><Name>Сливки (старое)</Name></Product>" +
                $"<Product Id=\"{Id("f006")}\" Num=\"W6\" Type=\"OUTER\"><Name>Ряженка</Name></Product>",
                Mapping("Product", "f001", "W1") + Mapping("Product", "f004", "W4") + Mapping("Product", "f006", "W6"));
            AddSampleData();
            LogChange("W1", 3, "2026-01-11 08:00");
            AddWare("W2", "3", "Мыло", 1, "2026-01-10 08:00");
            AddWare("W3", "2", "Блюдо", 1, "2026-01-10 08:00");
            AddWare("W4", "2", "Сливки", 2, "2026-01-10 11:00");
            LogChange("W4", 3, "2026-01-10 10:00");
            AddWare("W5", "2", "Творог", 1, "2026-01-10 08:00");
            LogChange("W6", 3, "2026-01-10 08:00");

            Plugin.ForcedRunProcess();

            // Count totals: new W5, updated W4, deleted W1 and W6, and one passed ware.
            Assert.Contains("Wares successfully exported: new=1, updated=1, deleted=2, passed=1", Servers.Log.GetEvents().Select(e => e.RenderedMessage));
            Assert.True(EntityManager.INSTANCE.Get<Product>(Id("f001")).Deleted);
            Assert.True(EntityManager.INSTANCE.Get<Product>(Id("f006")).Deleted);
            Assert.Null(Imported<Product>("W2"));
            Assert.Null(Imported<Product>("W3"));
            Assert.Equal("Своё блюдо", EntityManager.INSTANCE.Get<Product>(Id("f003")).NameLocal);
            Assert.Equal(("Сливки", false), (Imported<Product>("W4").NameLocal, Imported<Product>("W4").Deleted));
            var container = Imported<Product>("W5").Containers.Single().Id;

            // After the reset the same log rows are read again. Nothing is expected to change, and
            // W5 keeps its container id.
            Plugin.ResetLastUpdateTime();
            Plugin.ForcedRunProcess();

            Assert.Contains("Wares successfully exported: new=0, updated=0, deleted=0, passed=1", Servers.Log.GetEvents().Select(e => e.RenderedMessage));
            Assert.Equal(container, Imported<Product>("W5").Containers.Single().Id);
        }

        [Fact]
        public void CompanyExportWritesNotesFromTaxIdReasonAndCommentAndDeletesOnlyMappedCompanies()
        {
            // C4 is mapped to e004; its op 3 at 09:00 is newer than its op 2, so e004 is deleted.
            // C5 has op 3 but no mapping and changes nothing.
            WriteBackOffice($"<User Id=\"{Id("e004")}\" Supplier=\"true\"><Name>ООО Четвёртый</Name></User>", Mapping("User", "e004", "C4"));
            AddSampleData();
            Insert("Company", "C2", null, "ООО Второй", null, null, null, null, null, "780002002", null);
            Insert("Company", "C3", "Звонить заранее", "ООО Третий", null, null, null, null, null, null, null);
            LogChange("C2", 1, "2026-01-10 08:00", CompanyTree);
            LogChange("C3", 1, "2026-01-10 08:00", CompanyTree);
            LogChange("C4", 3, "2026-01-10 09:00", CompanyTree);
            LogChange("C4", 2, "2026-01-10 08:00", CompanyTree);
            LogChange("C5", 3, "2026-01-10 09:00", CompanyTree);

            Plugin.ForcedRunProcess();

            // With both tax ids and a comment, the note is "ИНН … / КПП …", a newline, then the
            // comment. Missing parts are left out.
            Assert.Equal(new[] { "ИНН 7800000000 / КПП 780001001\nПоставка по вторникам", "КПП 780002002", "Звонить заранее" },
                new[] { "C1", "C2", "C3" }.Select(c => Imported<User>(c).Note));
            Assert.True(EntityManager.INSTANCE.Get<User>(Id("e004")).Deleted);
            // The count is e001 and e004 from the file plus imported C1, C2 and C3, so 5; the
            // deleted e004 still counts.
            Assert.Equal(5, EntityManager.INSTANCE.GetAll<User>().Count);
        }

        [Fact]
        public void SettingsDefaultMissingValuesTurnFlagsOnOnlyForTrueAndNeedTheMonolitElement()
        {
            // Only the padded " True " turns a flag on; "yes" and "1" leave it off. The missing
            // HostPort and FlushingInvoiceCount default to 1.
            Plugin.LoadSettings("<settings><monolit IntegratedSecurity=\" True \" UseDefaultCredentials=\"yes\" EnableSSL=\"1\" /></settings>");

            var settings = (MonolitIntegratinSettings)Plugin.Settings;
            Assert.Equal((1, 1, true, false, false), (settings.HostPort, settings.FlushingInvoiceCount, settings.IntegratedSecurity, settings.UseDefaultCredentials, settings.EnableSSL));
            Assert.Equal("Data source=;Initial Catalog=;Integrated Security=true", ConnectionString());
            // Settings without a monolit element are refused.
            Assert.Throws<BrarovoException>(() => Plugin.LoadSettings("<settings />"));
        }

        [Fact]
        public void ExportWithoutMailSettingsStillCreatesTheInvoiceAndThePanelShowsWhatIsMissing()
        {
            WriteBackOffice();
            AddInvoice(1, "N-1");
            // An empty host leaves the mail settings incomplete.
            Plugin.LoadSettings(SettingsXml(host: ""));
            ShowPanel();

            RunFromPanel("buttonStrart");
            // The message box comes from the base class dialog timer, so the loop waits for it.
            PumpUntil(() => Messages.Count == 1);

            Assert.Equal("Ошибка экспорта данных из системы Монолит:\nНе заданы все необходимые настройки для отправки уведомлений об ошибках.", Messages[0]);
            Assert.NotNull(Invoice("N-1"));
            // The invoice is still created and the row marked done despite the mail error.
            Assert.Equal(new long[] { 1 }, DoneRows());
        }

        [Fact]
        public void UploadIsRefusedWithoutDepartmentTemplateOrAnExistingTemplateFile()
        {
            WriteBackOffice();
            ShowPanel();

            // Each click hits the next check in turn: no department, then a blank template path,
            // then a path to a missing file.
            Click("buttonUpload");
            Find<ComboBoxEdit>("comboBoxDepartment").SelectedIndex = 0;
            Find<ButtonEdit>("buttonEditTemplate").Text = "  ";
            Click("buttonUpload");
            Find<ButtonEdit>("buttonEditTemplate").Text = Path.Combine(Servers.Folder, "missing.xls");
            Click("buttonUpload");

            Assert.Equal(new[] { "Не указано торговое предприятие!", "Файл шаблона выгрузки не указан!", "Указанный файл шаблона выгрузки не найден!" }, Messages);
            // None of the refused uploads stores the template path.
            Assert.Null(StoredSetting("MonolitTemlateFilePath"));
        }

        [Fact]
        public void UploadScanStopsAfterNineEmptyCellsInColumnOne()
        {
            WriteBackOffice(BalanceInvoice, Mapping("Product", "f001", "W1"));
            // Column one holds W1 at rows 0, 9 and 19, with 8 empty cells between the first two
            // and 9 between the last two.
            var template = WriteTemplate(new[] { "W1" }.Concat(new string[8]).Concat(new[] { "W1" }).Concat(new string[9]).Concat(new[] { "W1" }).ToArray());

            var files = Plugin.RunStoreDataUpload(Id("d001"), DateTime.Now, template);

            // The invoice brings 5, so rows 0 and 9 show 5. Row 19 stays empty because the scan
            // stopped after the nine empty cells; eight empty cells did not stop it.
            Assert.Equal(Enumerable.Range(0, 20).Select(row => row == 0 || row == 9 ? 5 : (double?)null), Column5(files[0], 20));
        }
    }
}
