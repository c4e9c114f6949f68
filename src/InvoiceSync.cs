/*
 * Imports invoices from a SQL Server source into the application. It reads header rows not yet
 * marked done, groups them by RestaurantId, and runs each row through a state machine. The machine
 * resolves the store mapping, allowed supplier, supplier user, department and store, then the
 * document lines and their priced products, and builds an incoming invoice or a deleted-document
 * stub. Built invoices are queued per restaurant key and passed to the import service in batches
 * of FlushingInvoiceCount. Saved headers are then marked IsDone and a summary mail is sent. Every
 * failure becomes a notice that is logged and mailed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Brarovo.Data;
using ImportedData = Brarovo.Integration.Monolit.ImportedData;
using Brarovo.Framework.Data;
using Brarovo.Framework.Common;
using Brarovo.Common;
using Brarovo.Common.Extensions;

namespace Brarovo.Integration.Monolit
{
	/// <summary>
	/// Holds the source connection, mail settings and a per-run price-list cache. One instance
	/// processes rows one at a time on the calling thread; only the mail sending is handed to the
	/// thread pool.
	/// </summary>
	internal class InvoiceSync
	{
		/// <summary>
		/// Used as SqlCommand.CommandTimeout, which is in seconds, so each query may run for up to
		/// 30 minutes.
		/// </summary>
		private const int ConncetionTimeout = 1800;

		//table parameters:
		private const string SENDER_ID = "@SenderId";
		private const string RESTAURANT_ID = "@RestaurantId";
		private const string DOC_NO = "@DocNo";
		private const string LOAD_DATE = "@LoadDate";
		private const string ROW_ID = "@RowId";

		/// <summary>
		/// Only rows with IsDone = 0 are read, in RowID order; rows marked done by
		/// SetIsDoneForDocumentHeaders are not read again on later runs.
		/// </summary>
		private const string DOC_HEADERS_QUERY = "SELECT DH.DocDate, DH.DocNo, DH.DocumentNumber, DH.is_mya, DH.IsDeleted, DH.LoadDate, DH.RestaurantId, DH.RowId, DH.SenderId, DH.TotalCost, DH.NDS FROM BraratroDocumentHeader DH WHERE DH.IsDone = 0 ORDER BY RowID";
		/// <summary>
		/// The {0} placeholder receives a list of generated parameter names, not the ids
		/// themselves; see SetIsDoneForDocumentHeaders.
		/// </summary>
		private const string DOC_ISDONE_QUERY = "UPDATE BraratroDocumentHeader SET IsDone = 1 WHERE RowId IN ({0})";
		private const string SUPPLIER_QUERY = "SELECT iAS.BraratroSupplierName, iAS.MonolitSupplierID FROM BraratroAllowedSuppliers iAS WHERE iAS.MonolitSupplierID = @SenderId";
		private const string STORE_MAPPING_QUERY = "SELECT iSM.RestaurantId, iSM.BraratroRestaurantId, iSM.BraratroStoreName FROM BraratroStoreMapping iSM WHERE iSM.RestaurantId = @RestaurantId";
		/// <summary>
		/// Lines belong to a header through the pair DocNo and LoadDate, so the same DocNo loaded
		/// on two dates yields two separate line sets.
		/// </summary>
		private const string DOC_LINES_QUERY = "SELECT iDL.DocNo, iDL.LoadDate, iDL.NDS, iDL.Quantity, iDL.RowId, iDL.UnitName, iDL.WareCost, iDL.WareId, iDL.WareName FROM BraratroDocumentLines iDL WHERE iDL.DocNo =@DocNo AND iDL.LoadDate =@LoadDate";

		private const string NOTIFICATION_SETTINGS_WRONG = "Не заданы все необходимые настройки для отправки уведомлений об ошибках.";
		private const string SENDING_EMAIL_INFO = "Отправка сообщения {0}->{1}, через сервер {2}.";
		private const string SENDING_EMAIL_FAIL = "Не удалось отправить сообщение, проверьте настройки!";
		private const string SYNCRONIZE_START = "Syncronize Invoices was started.";
		private const string SYNCRONIZE_FINISH = "Syncronize Invoices was finished.";

		private const string INVOICES_LIST_LOADING_START = "Start of loading data from BraratroDocumentHeader table.";
		private const string INVOICES_LIST_LOADING_FINISH = "End of loading data from BraratroDocumentHeader table. Count = {0}.";

		private const string SUPPLIERS_LOADING_START = "Start of loading data from BraratroAllowedSuppliers table.";
		private const string SUPPLIERS_LOADING_FINISH = "End of loading data from BraratroAllowedSuppliers table. Count = {0}.";

		private const string STORES_LOADING_START = "Start of loading data from BraratroStoreMapping table.";
		private const string STORES_LOADING_FINISH = "End of loading data from BraratroStoreMapping table. Count = {0}.";

		private const string GET_STORE_START = "Start of getting store, where default store = {0} and is_mya = {1}";
		private const string GET_STORE_FINISH = "End of getting store. Store = {0}.";

		private const string INVOICE_RECORDS_LOADING_START = "Start of loading data from BraratroDocumentLines table.";
		private const string INVOICE_RECORDS_LOADING_FINISH = "End of loading data from BraratroDocumentLines table. DocNo = {0}, LoadDate = {1}, Count = {2}.";

		private const string SET_ISDONE_INFO = "Done = 1, RowId's = {0}, Count = {1}.";

		private const string SUCCESS_INFO = "Накладная {0} {1}";
		private const string REMOVED = "УДАЛЕНА";
		private const string CREATED = "СОЗДАНА";

		private const string InvoiceInfoStr = "DocDate: {0}, DocumentNumber: {1}, DocNo: {2}, LoadDate: {3}, RowId: {4}, TotalCost: {5}, RestaurantId: {6}, SenderId: {7}.";
		private const string AllStr = "ALL";

		/// <summary>
		/// Log sink for every stage; SendMail writes each message here before any mail attempt, so
		/// notices are recorded even when mail settings are incomplete.
		/// </summary>
		private readonly LogWrapper logWrapper;
		private readonly SqlConnection connection;
		private readonly MailSettings mailSettings;
		/// <summary>
		/// When true, GetGoodsInBraratro requires each line's unit name to match the chosen
		/// price-list item.
		/// </summary>
		private readonly bool CheckUnit;
		/// <summary>
		/// Set when mail settings are incomplete or queuing a mail throws. Only the constructor
		/// clears it, so after a run it holds the last such error.
		/// </summary>
		public Exception ErrorToSendEmail { get; set; }

		/// <summary>
		/// One builder is shared by CreateDocument and CreateDeletedDocumentStub for every invoice
		/// in the run.
		/// </summary>
		private readonly InvoiceBuilder builder = new InvoiceBuilder(DocumentType.INCOMING_INVOICE);
		/// <summary>
		/// The value 1 is overwritten in the constructor by the configured batch size.
		/// </summary>
		private readonly int FlushingInvoiceCount = 1;

		/// <summary>
		/// Price list per supplier. It is cleared at the start of ImportIncomingDocuments, so
		/// cached lists live only for one run.
		/// </summary>
		private Dictionary<User, SupplierPriceList> supplierPriceMap = new Dictionary<User, SupplierPriceList>();

		public InvoiceSync(MonolitIntegratinSettings sett, SqlConnection monolitConnection, LogWrapper logWrp, bool checkUnit)
		{
			ErrorToSendEmail = null;
			logWrapper = logWrp;
			CheckUnit = checkUnit;
			// The two configured recipients are passed as a list in that order; either may be
			// empty, and IsCorrect decides whether mailing is allowed.
			mailSettings = new MailSettings(sett.EmailFrom, new List<string> { sett.EmailToFirst, sett.EmailToSecond }, sett.Host, sett.HostPort, sett.UseDefaultCredentials, sett.CredentialLogin, sett.CredentialPassword, sett.EnableSSL);
			connection = monolitConnection;
			FlushingInvoiceCount = sett.FlushingInvoiceCount;
		}

		public void SyncronizeInvoices()
		{
			this.logWrapper.Log.InfoFormat(SYNCRONIZE_START);

			// Typed rows let the rest of the code use the header columns and their null checks
			// directly.
			var headerRows = this.GetBraratroDocumentHeaderData().Rows.Cast<ImportedData.BraratroDocumentHeaderRow>();
			// The RestaurantId string becomes the key called dep below. It appears in mail
			// subjects and in the per-restaurant lines of the summary.
			var docHeaderRows = headerRows.GroupBy(r => r.RestaurantId)
				.ToDictionary(group => group.Key, group => group.ToList());

			this.ImportIncomingDocuments(docHeaderRows);

			this.logWrapper.Log.InfoFormat(SYNCRONIZE_FINISH);
		}

		private void SendMail(IList<SyncNotice> errors, string additionalMsg, string dep, bool isError)
		{
			// Each notice message goes on its own line, followed by the extra text, usually the
			// row description from GetRowInfo.
			var msg = string.Join(Environment.NewLine, from err in errors select err.Message)
				+ Environment.NewLine + additionalMsg;

			if (isError)
				logWrapper.Log.ErrorFormat(msg);
			else
				logWrapper.Log.WarnFormat(msg);

			try
			{
				// Incomplete settings end the call after logging; the message was already written
				// to the log above.
				if (!mailSettings.IsCorrect())
				{
					logWrapper.Log.WarnFormat(NOTIFICATION_SETTINGS_WRONG);
					ErrorToSendEmail = new Exception(NOTIFICATION_SETTINGS_WRONG);
					return;
				}

				// Subject parts are the severity, the distinct numeric codes of the notices, the
				// company name, the notice count and the restaurant key. Two notices with the same
				// code show that code once but a count of 2.
				var subject = string.Format("{2}: [{0}-{1}] ({3}), {4} - Экспорт накладных из Монолита в Chain.",
					isError ? "ERROR" : "INFO", (from err in errors select ((int)err.Code).ToString()).Distinct().Join(", "),
					CompanySetup.INSTANCE != null ? CompanySetup.INSTANCE.CompanyName : string.Empty, errors.Count, dep);

				// Sending runs on a pool thread. The catch below therefore covers only building
				// the subject and queuing; exceptions inside MailUtil.SendMail happen after this
				// method has returned.
				ThreadPool.QueueUserWorkItem(state =>
				{
					MailUtil.SendMail(subject, msg, mailSettings);
				});

				logWrapper.Log.InfoFormat(SENDING_EMAIL_INFO, mailSettings.EmailFrom, mailSettings.GetEmailsToAsString(","), mailSettings.Host);
			}
			catch (Exception ex)
			{
				ErrorToSendEmail = ex;
				logWrapper.Log.ErrorFormat(SENDING_EMAIL_FAIL);
			}
		}

		/// <summary>
		/// Processes every header row and keeps a batch of built invoices across restaurants. The
		/// batch is flushed whenever it reaches FlushingInvoiceCount and once more at the end.
		/// </summary>
		private void ImportIncomingDocuments(Dictionary<string, List<ImportedData.BraratroDocumentHeaderRow>> depRowsMap)
		{
			// Restaurant ids with no store mapping. They are reported together in one mail after
			// all rows, not per row.
			var uncreatedRestaurants = new List<string>();
			// Pending batch keyed by restaurant, then by header row. ProcessInvoices saves it and
			// marks those rows done.
			var map = new Dictionary<string, Dictionary<ImportedData.BraratroDocumentHeaderRow, IncomingInvoice>>();
			// Incoming document numbers whose batch failed. A later row with the same number is
			// not queued again during this run.
			var uncreatedDocuments = new List<string>();
			supplierPriceMap.Clear();

			foreach (var dep in depRowsMap.Keys)
			{
				foreach (var depRow in depRowsMap[dep])
				{
					var isDeleted = false;
					User supplier = null;
					Store store = null;
					// This placeholder department is replaced in GetRestaurantInBraratro. If no
					// department matches there, the field becomes null and the row fails at that
					// step.
					var cachedDepartment = new Department();
					IncomingInvoice invoice = null;
					IList<OperationResult> results = new List<OperationResult>();
					// Every row starts with the store-mapping lookup. Each case either moves state
					// forward or adds a failing result, which ends the loop.
					var state = ExportState.GetRestaurantStoreInBraratroStoreMapping;
					ImportedData.BraratroAllowedSuppliersRow supplierRow = null;
					ImportedData.BraratroStoreMappingRow braratroStoreMappingRow = null;
					var cachedRecordsRows = new List<ImportedData.BraratroDocumentLinesRow>();
					var cachedRecords = new BindingList<InvoiceRecord>();


					// The loop stops on the first failing result or on Exit. Only DeleteDocument
					// and CreateDocument set Exit.
					while (results.All(r => r.Success) && state != ExportState.Exit)
					{
						switch (state)
						{
							case ExportState.GetRestaurantStoreInBraratroStoreMapping:
								{
									var dataTable = GetStoreMapping(depRow.RestaurantId);
									if (dataTable.Rows.Count > 0)
									{
										braratroStoreMappingRow = (ImportedData.BraratroStoreMappingRow)dataTable.Rows[0];
										// Several mapping rows count as an error; the first row is
										// kept but the row stops here.
										if (dataTable.Rows.Count == 1)
											state = ExportState.CheckIsDeleted;
										else
											results.Add(new OperationResult(SyncNoticeCodes.MoreThanOneRestaurant, SyncNotice.Format(SyncNoticeCodes.MoreThanOneRestaurant, depRow.RestaurantId)));
									}
									else
									{
										results.Add(new OperationResult(false, false));
										// The row stops without a mail of its own; the id is
										// reported later by SendMailAboutUncreatedRestaurants.
										uncreatedRestaurants.Add(depRow.RestaurantId);
									}
									break;
								}
							case ExportState.CheckIsDeleted:
								{
									int isDel;
									// IsDeleted is stored as text. Any integer of 1 or more marks
									// a deletion, 0 or below a normal invoice, and non-numeric
									// text stops the row with WrongIsDeleted.
									if (int.TryParse(depRow.IsDeleted, out isDel))
									{
										// Deleted rows skip the supplier lookups and go straight
										// to the department. The stub is then built with supplier
										// and store still null.
										state = isDel >= 1 ? ExportState.GetRestaurantInBraratro : ExportState.GetSupplierInBraratroAllowedSuppliers;
										isDeleted = isDel >= 1;
									}
									else
									{
										results.Add(new OperationResult(SyncNoticeCodes.WrongIsDeleted, SyncNotice.Format(SyncNoticeCodes.WrongIsDeleted, depRow.IsDeleted, depRow.RowId)));
									}
									break;
								}
							case ExportState.GetSupplierInBraratroAllowedSuppliers:
								{
									var dataTable = GetAllowedSupplier(depRow.SenderId);
									if (dataTable.Rows.Count > 0)
									{
										supplierRow = (ImportedData.BraratroAllowedSuppliersRow)dataTable.Rows[0];
										if (dataTable.Rows.Count == 1)
											state = ExportState.GetSupplierInBraratro;
										else
											results.Add(new OperationResult(SyncNoticeCodes.MoreThanOneSupplier, SyncNotice.Format(SyncNoticeCodes.MoreThanOneSupplier, depRow.SenderId)));
									}
									else
									{
										results.Add(new OperationResult(SyncNoticeCodes.WrongSupplierRelation, SyncNotice.Format(SyncNoticeCodes.WrongSupplierRelation, depRow.SenderId)));
									}
									break;
								}
							case ExportState.GetSupplierInBraratro:
								{
									if (supplierRow != null && !supplierRow.IsBraratroSupplierNameNull())
									{
										var allSuppliers = GetSuppliersInBraratro(supplierRow.BraratroSupplierName);
										// Several users may share the code. The first one not
										// flagged Deleted is used; with none left, the notice
										// tells apart no match from only deleted matches.
										supplier = allSuppliers.FirstOrDefault(u => !u.Deleted);
										if (supplier != null)
											state = ExportState.GetRestaurantInBraratro;
										else
										{
											var code = allSuppliers.Count == 0
												? SyncNoticeCodes.SupplierIsNull : SyncNoticeCodes.SupplierIsDeleted;
											results.Add(new OperationResult(code, SyncNotice.Format(code, supplierRow.BraratroSupplierName)));
										}
									}
									else
									{
										results.Add(new OperationResult(SyncNoticeCodes.WrongSupplierCode, SyncNotice.Format(SyncNoticeCodes.WrongSupplierCode, depRow.SenderId)));
									}
									break;
								}
							case ExportState.GetRestaurantInBraratro:
								{
									if (braratroStoreMappingRow != null)
									{
										var departments = GetDepartmentsInBraratro(braratroStoreMappingRow.BraratroRestaurantId);
										cachedDepartment = departments.FirstOrDefault(d => !d.Deleted);
										if (cachedDepartment == null)
										{
											var code = departments.Count == 0 ? SyncNoticeCodes.DepIsNull : SyncNoticeCodes.DepIsDeleted;
											results.Add(new OperationResult(code, SyncNotice.Format(code, braratroStoreMappingRow.BraratroRestaurantId)));
										}
										// Deleted rows go to the stub; others go on to store
										// selection. A null department has already added a
										// failure, so the loop ends before either.
										state = isDeleted ? ExportState.DeleteDocument : ExportState.GetStoreInBraratro;
									}
									else
									{
										results.Add(new OperationResult(SyncNoticeCodes.WrongDepCode, SyncNotice.Format(SyncNoticeCodes.WrongDepCode, depRow.RestaurantId)));
									}

									break;
								}
							case ExportState.GetStoreInBraratro:
								{
									// The mapped store name and is_mya choose the store among the
									// department's stores; see GetStoreInBraratro.
									store = GetStoreInBraratro(cachedDepartment, depRow.is_mya, braratroStoreMappingRow == null ? null : braratroStoreMappingRow.BraratroStoreName);
									if (store != null)
										state = ExportState.GetGoodsInBraratroDocumentLines;
									else
										results.Add(new OperationResult(SyncNoticeCodes.StoreIsNull, SyncNotice.Format(SyncNoticeCodes.StoreIsNull, cachedDepartment.Name, braratroStoreMappingRow.BraratroStoreName, depRow.RestaurantId)));

									break;
								}
							case ExportState.GetGoodsInBraratroDocumentLines:
								{
									var dataTable = GetGoodsFromDocumentLines(depRow.DocNo, depRow.LoadDate);
									cachedRecordsRows = dataTable.Rows.Cast<ImportedData.BraratroDocumentLinesRow>().ToList();
									state = ExportState.GetGoodsInBraratro;
									// An invoice with no lines only produces a warning mail.
									// Processing continues, and GetGoodsInBraratro returns no
									// errors for empty input.
									if (dataTable.Rows.Count == 0)
									{
										var error = new SyncNotice(SyncNotice.Info(SyncNoticeCodes.InvoiceIsEmpty) + GetRowInfo(depRow), SyncNoticeCodes.InvoiceIsEmpty);
										SendMail(new List<SyncNotice> { error }, string.Empty, dep, false);
									}
									break;
								}
							case ExportState.GetGoodsInBraratro:
								{
									// The list is replaced, not appended. It held only successes
									// to reach this state, so nothing is lost.
									results = GetGoodsInBraratro(cachedRecordsRows, supplier, depRow.DocDate, out cachedRecords);
									if (results.All(r => r.Success))
									{
										// Every record gets the single store chosen for the
										// header.
										cachedRecords.ForEach(r => r.Store = store);
										state = ExportState.CreateDocument;
									}
									break;
								}
							case ExportState.DeleteDocument:
								{
									results.Add(CreateDeletedDocumentStub(supplier, store, depRow.DocDate, depRow.DocumentNumber, depRow.DocNo, out invoice));
									if (results.All(r => r.Success))
										state = ExportState.Exit;

									break;
								}
							case ExportState.CreateDocument:
								{
									// A null total or VAT stops the row before any invoice is
									// built, because both are needed for the checks below.
									if (depRow.IsTotalCostNull() || depRow.IsNDSNull())
									{
										results.Add(new OperationResult(SyncNoticeCodes.WrongTotalCostOrNds, SyncNotice.Info(SyncNoticeCodes.WrongTotalCostOrNds)));
									}
									else
									{
										var result = CreateDocument(cachedRecords, supplier, store, depRow.DocDate, depRow.DocumentNumber, depRow.DocNo, out invoice);
										results.Add(result);

										// VAT is compared only when the total matches, so at most
										// one mismatch notice is added. A document that could not
										// be built is not compared.
										if (invoice != null)
										{
											// Both checks use exact equality. A header total of
											// 100.00 against a built sum of 99.99 adds
											// WrongValuesSum, and VAT is then not checked.
											if (depRow.TotalCost != invoice.Sum)
												results.Add(new OperationResult(SyncNoticeCodes.WrongValuesSum, SyncNotice.Format(SyncNoticeCodes.WrongValuesSum, depRow.TotalCost, invoice.Sum)));
											else if (depRow.NDS != invoice.NdsSum)
												results.Add(new OperationResult(SyncNoticeCodes.WrongValuesNds, SyncNotice.Format(SyncNoticeCodes.WrongValuesNds, depRow.NDS, invoice.NdsSum)));
										}

										results.Add(result);
										if (results.All(r => r.Success))
											state = ExportState.Exit;
									}

									break;
								}
						}
					}

					// Only a fully successful row with an invoice is queued for saving.
					if (results.All(r => r.Success) && invoice != null)
					{
						// Skips numbers whose earlier batch failed. Such a row is not queued and
						// its header stays not done.
						if (!uncreatedDocuments.Exists(i => i == invoice.IncomingDocumentNumber))
						{
							if (!map.ContainsKey(dep))
								map.Add(dep, new Dictionary<ImportedData.BraratroDocumentHeaderRow, IncomingInvoice>());

							map[dep].Add(depRow, invoice);
						}
					}
					else
					{
						// Only notices flagged for mail are sent, and the mail lists just the
						// failing results with the row description. A missing store mapping adds
						// no flagged result, so it sends nothing here.
						if (results.Any(r => r.SendMail))
							SendMail(results.Where(r => !r.Success).Select(r => r.Error).ToList(), GetRowInfo(depRow), dep, state != ExportState.Exit);

						// A failed row ends the rest of this restaurant's rows for this run;
						// processing goes on with the next restaurant key.
						if (state != ExportState.Exit)
							break;
					}

					// With a batch size of 1, each successful invoice is saved and marked done at
					// once. With a size of 5, saving waits until five rows from any restaurants
					// are queued.
					if (map.SelectMany(s => s.Value.Keys).Count() >= FlushingInvoiceCount)
					{
						if (!ProcessInvoices(map))
							uncreatedDocuments.AddRange(map.SelectMany(i => i.Value.Values.Select(j => j.IncomingDocumentNumber)));

						map.Clear();
					}
				}
			}

			// Saves the last partial batch; its result is not checked because no rows follow.
			if (map.Count > 0)
				ProcessInvoices(map);

			// Sent even when no invoices were built, as long as some restaurant lacked a mapping.
			SendMailAboutUncreatedRestaurants(uncreatedRestaurants);
		}

		/// <summary>
		/// Returns false when the save fails or when the IsDone update touches a different number
		/// of rows. In the second case the invoices were already saved and the summary mail already
		/// sent.
		/// </summary>
		private bool ProcessInvoices(Dictionary<string, Dictionary<ImportedData.BraratroDocumentHeaderRow, IncomingInvoice>> map)
		{
			// Header RowIds key the invoices here, so failure messages from SaveInvoices name rows
			// by RowId.
			var result = SaveInvoices(map.SelectMany(i => i.Value).ToDictionary(j => j.Key.RowId, j => j.Value));
			if (result.Success)
			{
				// Rows are marked done only after the service call succeeds, so a failed save
				// leaves them for the next run.
				result = SetIsDoneForDocumentHeaders(map.SelectMany(s => s.Value.Keys.Select(i => i.RowId)).ToList());
				foreach (var invoice in map.SelectMany(i => i.Value).ToDictionary(j => j.Key, j => j.Value))
				{
					var msg = string.Format(SUCCESS_INFO, invoice.Value.Status == DocumentStatus.DELETED ? REMOVED : CREATED, GetRowInfo(invoice.Key));
					logWrapper.Log.InfoFormat(msg);
				}

				SendMailAboutProcessedInvoices(map);
			}

			if (!result.Success)
				SendMail(new List<SyncNotice> { result.Error }, string.Empty, AllStr, true);

			return result.Success;
		}

		private OperationResult SaveInvoices(Dictionary<long, IncomingInvoice> map)
		{
			var operationResult = new OperationResult(true, true);
			try
			{
				// All invoices in the batch, both created and deleted stubs, go to the service in
				// one call. An exception fails the whole batch.
				TransferServiceClientFactory.ImportService.CreateOrDeleteDocumentsByIncomingNumber(map.Select(i => i.Value).ToList()).CallSync();
			}
			catch (Exception ex)
			{
				// Lists each RowId with its status letter, for example "1045 (C), 1046 (D)".
				string msgs = map.Select(i => FormatIncomingInvoice(i.Key.ToString(), i.Value.Status)).Join(", ");
				operationResult.SetError(SyncNoticeCodes.CantImplementCreateOrDelete, SyncNotice.Format(SyncNoticeCodes.CantImplementCreateOrDelete, ex.Message, msgs));
				logWrapper.Log.Error(ex.Message, ex);
			}

			return operationResult;
		}

		private void SendMailAboutUncreatedRestaurants(List<string> uncreatedRestaurants)
		{
			if (uncreatedRestaurants.Count > 0)
			{
				var error = new SyncNotice();
				error.Code = SyncNoticeCodes.WrongMappingRelation;
				// The message gets the count and the comma-joined ids, such as 2 and "A1, B7".
				error.Message = SyncNotice.Format(error.Code, uncreatedRestaurants.Count, string.Join(", ", uncreatedRestaurants.ToArray()));
				SendMail(new List<SyncNotice> { error }, string.Empty, AllStr, false);
			}
		}

		private void SendMailAboutProcessedInvoices(Dictionary<string, Dictionary<ImportedData.BraratroDocumentHeaderRow, IncomingInvoice>> map)
		{
			// The message stays empty until some restaurant has documents, so an empty map sends
			// no mail.
			var message = new SyncNotice();
			message.Code = SyncNoticeCodes.SyncResult;
			foreach (var dep in map)
			{
				var documents = dep.Value.Values;
				if (documents.Count > 0)
				{
					if (string.IsNullOrEmpty(message.Message))
						message.Message = "Обработано записей";

					message.Message += Environment.NewLine;
					var documentsNumbers = documents.Select(i => FormatIncomingInvoice(i.IncomingDocumentNumber, i.Status)).Join(", ");
					// Each restaurant adds one line with its key, document count and numbers, such
					// as "12345 (C), 12346 (D)".
					message.Message += SyncNotice.Format(message.Code, dep.Key, documents.Count, documentsNumbers) + Environment.NewLine;
				}
			}

			if (!string.IsNullOrEmpty(message.Message))
				SendMail(new List<SyncNotice> { message }, string.Empty, AllStr, false);
		}

		private static string FormatIncomingInvoice(string data, DocumentStatus status)
		{
			// VALID is shown as C, and every other status, DELETED included, as D.
			return string.Format("{0} ({1})", data, status == DocumentStatus.VALID ? "C" : "D");
		}

		private static string GetRowInfo(ImportedData.BraratroDocumentHeaderRow row)
		{
			// A null total is shown as 0 so the description can always be formatted.
			var totalCost = row.IsTotalCostNull() ? 0 : row.TotalCost;
			return string.Format(InvoiceInfoStr, row.DocDate, row.DocumentNumber, row.DocNo, row.LoadDate, row.RowId, totalCost, row.RestaurantId, row.SenderId);
		}

		private ImportedData.BraratroDocumentHeaderDataTable GetBraratroDocumentHeaderData()
		{
			logWrapper.Log.InfoFormat(INVOICES_LIST_LOADING_START);
			var command = new SqlCommand();
			command.Connection = connection;
			command.CommandTimeout = ConncetionTimeout;

			command.CommandText = DOC_HEADERS_QUERY;

			var dataTable = new ImportedData.BraratroDocumentHeaderDataTable();
			var dataAdapter = new SqlDataAdapter(command);
			// Fill loads every not-done header at once; the connection is used as supplied and not
			// opened or closed here.
			dataAdapter.Fill(dataTable);

			logWrapper.Log.InfoFormat(string.Format(INVOICES_LIST_LOADING_FINISH, dataTable.Count));
			return dataTable;
		}

		private ImportedData.BraratroAllowedSuppliersDataTable GetAllowedSupplier(string senderId)
		{
			logWrapper.Log.InfoFormat(SUPPLIERS_LOADING_START);
			var command = new SqlCommand
			{
				Connection = connection,
				CommandTimeout = ConncetionTimeout,
				CommandText = SUPPLIER_QUERY,
			};
			// SenderId is passed as a parameter, not joined into the query text.
			command.Parameters.AddWithValue(SENDER_ID, senderId);

			var dataTable = new ImportedData.BraratroAllowedSuppliersDataTable();
			var dataAdapter = new SqlDataAdapter(command);
			dataAdapter.Fill(dataTable);

			logWrapper.Log.InfoFormat(string.Format(SUPPLIERS_LOADING_FINISH, dataTable.Count));
			return dataTable;
		}
		private ImportedData.BraratroStoreMappingDataTable GetStoreMapping(string restaurantId)
		{
			logWrapper.Log.InfoFormat(STORES_LOADING_START);
			var command = new SqlCommand
			{
				Connection = connection,
				CommandTimeout = ConncetionTimeout,
				CommandText = STORE_MAPPING_QUERY,
			};
			// More than one matching mapping row is treated as an error by the caller.
			command.Parameters.AddWithValue(RESTAURANT_ID, restaurantId);

			var dataTable = new ImportedData.BraratroStoreMappingDataTable();
			var dataAdapter = new SqlDataAdapter(command);
			dataAdapter.Fill(dataTable);

			logWrapper.Log.InfoFormat(string.Format(STORES_LOADING_FINISH, dataTable.Count));
			return dataTable;
		}

		private ImportedData.BraratroDocumentLinesDataTable GetGoodsFromDocumentLines(string docNo, DateTime loadDate)
		{
			logWrapper.Log.InfoFormat(INVOICE_RECORDS_LOADING_START);
			var command = new SqlCommand
			{
				Connection = connection,
				CommandTimeout = ConncetionTimeout,
				CommandText = DOC_LINES_QUERY,
			};
			command.Parameters.AddWithValue(DOC_NO, docNo);
			// Both key columns are passed as parameters; LoadDate must match the header's value
			// exactly.
			command.Parameters.AddWithValue(LOAD_DATE, loadDate);

			var dataTable = new ImportedData.BraratroDocumentLinesDataTable();
			var dataAdapter = new SqlDataAdapter(command);
			dataAdapter.Fill(dataTable);

			logWrapper.Log.InfoFormat(string.Format(INVOICE_RECORDS_LOADING_FINISH, docNo, loadDate, dataTable.Count));
			return dataTable;
		}

		private OperationResult SetIsDoneForDocumentHeaders(IList<long> rowIdList)
		{
			var operationResult = new OperationResult(true, true);
			var command = new SqlCommand();
			command.Connection = connection;
			command.CommandTimeout = ConncetionTimeout;

			// Builds one parameter name per id. Three ids give "@RowId0, @RowId1, @RowId2" inside
			// the IN list.
			var parameters = rowIdList.Select((s, i) => ROW_ID + i).ToArray();
			command.CommandText = string.Format(DOC_ISDONE_QUERY, parameters.Join(", "));

			for (int i = 0; i < rowIdList.Count; i++)
				command.Parameters.AddWithValue(parameters[i], rowIdList.ElementAt(i));

			var ids = rowIdList.Select(s => s.ToString()).Join(", ");
			// Returns the number of rows updated, which is checked against the ids requested.
			var count = command.ExecuteNonQuery();

			logWrapper.Log.InfoFormat(string.Format(SET_ISDONE_INFO, ids, count));

			// If 3 ids were sent but only 2 rows changed, FailSetIsDone is returned and the batch
			// counts as failed.
			if (count != rowIdList.Count())
				operationResult.SetError(SyncNoticeCodes.FailSetIsDone, SyncNotice.Format(SyncNoticeCodes.FailSetIsDone, ids));

			return operationResult;
		}

		private static List<User> GetSuppliersInBraratro(string code)
		{
			// Loads all users and matches the code with exact, case-sensitive equality; deleted
			// users are kept so the caller can tell why none is usable.
			return EntityManager.INSTANCE.GetAll<User>().Where(a => a.Code == code && a.UserType == UserType.SUPPLIER).ToList();
		}

		private static List<Department> GetDepartmentsInBraratro(string code)
		{
			// Deleted departments are kept in the list; the caller picks the first one not
			// deleted.
			return EntityManager.INSTANCE.GetAll<Department>().Where(d => d.DepartmentId == code).ToList();
		}

		/// <summary>
		/// Selects a store by is_mya. For 0, the store whose local name matches the mapped name
		/// ignoring case. For 1, the only store when there is exactly one. Otherwise, with exactly
		/// two stores and one matching by name, the other one. In every remaining case it returns
		/// null.
		/// </summary>
		private Store GetStoreInBraratro(Department dep, int conception, string defaultStoreName)
		{
			this.logWrapper.Log.InfoFormat(GET_STORE_START, defaultStoreName, conception);
			Store store = null;
			var allStores = dep.GetDepartmentStoresByHierarchy().Where(s =>
			{
				int braratroRId;
				var tryParse = int.TryParse(s.Code, out braratroRId);
				// Stores with a non-numeric code or a numeric code below 1000 are kept. Codes
				// "999" and "ABC" stay, while "1000" is left out.
				return braratroRId < 1000 || !tryParse;
			}).ToList();

			var storeByName = allStores.FirstOrDefault(s => defaultStoreName != null && (string.Compare(s.NameLocal, defaultStoreName, StringComparison.OrdinalIgnoreCase) == 0));

			if (conception == 0)
			{
				store = storeByName;
			}
			else if (conception == 1 && allStores.Count == 1)
			{
				store = allStores.Single();
			}
			else if (allStores.Count == 2 && storeByName != null)
			{
				// With is_mya 1 and stores "Main" and "Bar", and "Main" as the mapped name, "Bar"
				// is chosen.
				store = allStores.Except(storeByName.AsSequence()).FirstOrDefault();
			}

			logWrapper.Log.InfoFormat(GET_STORE_FINISH, (store != null) ? store.NameLocal : string.Empty);
			return store;
		}

		/// <summary>
		/// Checks every line and collects all errors rather than stopping at the first one, so one
		/// mail can list every bad line. Records are built only for lines that resolve.
		/// </summary>
		private IList<OperationResult> GetGoodsInBraratro(IList<ImportedData.BraratroDocumentLinesRow> rows, User supplier, DateTime date, out BindingList<InvoiceRecord> records)
		{
			IList<OperationResult> errList = new List<OperationResult>();
			records = new BindingList<InvoiceRecord>();
			// No lines means no errors and no records, which lets an empty invoice reach
			// CreateDocument.
			if (!rows.Any())
				return errList;

			var products = Product.GetAllNotDeletedProducts();


            SupplierPriceList supplierPriceList;
            // The service is called on a cache miss, when no list was found before, or when the
            // date is outside the cached list. With no list, every line fails with the
            // product-relation notice.
            if (!supplierPriceMap.TryGetValue(supplier, out supplierPriceList) || supplierPriceList == null || !supplierPriceList.ContainsDate(date))
            {
                var suppliers = new List<Guid> { supplier.Id };
                /*обращение к Сервису*/
                supplierPriceList = ServiceClientFactory.SupplierPriceListService
                    .GetBySuppliersAndDate(suppliers, date)
                    .CallSync()
                    .FirstOrDefault();

                supplierPriceMap[supplier] = supplierPriceList;
            }


			foreach (var row in rows)
			{
				// A line matches by WareId against outer-type products. Exactly one match is
				// required; zero or several give distinct notices.
				IList<Product> brarovoProduct = products
					.Where(p =>
						p.Type == ProductType.OUTER &&
						p.Num == row.WareId)
					.ToList();

				if (brarovoProduct.Count() == 1)
				{
					// Without a price list, the empty item list sends the line to
					// WrongProductsRelation below.
					var supplierPriceListItem = supplierPriceList == null ? new List<SupplierPriceListItem>() : supplierPriceList.AllNotDeletedItems().Where(i => i.SupplierProduct.Equals(brarovoProduct.First())).ToList();
					if (supplierPriceListItem.Any())
					{
						var unitErrors = new List<OperationResult>();
						foreach (var priceListItem in supplierPriceListItem)
						{
							var container = priceListItem.NativeProduct.Containers.FirstOrDefault(c => c.Id == priceListItem.ContainerId);
							var unitName = container != null ? container.Name : priceListItem.NativeProduct.MainUnit.NameLocal;
							var uName = container != null ? container.Name : priceListItem.NativeProduct.MainUnit.FullName.Local;

							// With CheckUnit off, the first price-list item is used. With it on,
							// the line's unit must match the container name, or the main unit's
							// short or full name, ignoring case. The first item that matches is
							// used, and the unit errors of the items before it are dropped.
							if (!CheckUnit || string.Compare(unitName, row.UnitName, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(uName, row.UnitName, StringComparison.OrdinalIgnoreCase) == 0)
							{
								// Null VAT or cost become 0 rather than failing the line.
								decimal ndsWare = row.IsNDSNull() ? 0 : row.NDS;
								decimal wareCost = row.IsWareCostNull() ? 0 : row.WareCost;
								// Records are numbered from 1 in the order they are added, so
								// lines that fail are not counted.
								var invoiceRecord = new InvoiceRecord(records.Count + 1, supplier, records);
								invoiceRecord.SupplierPrice = supplierPriceList;
								invoiceRecord.SupplierProduct = priceListItem.SupplierProduct;
								invoiceRecord.PackageAmount = row.Quantity;
								invoiceRecord.Nds = ndsWare;
								invoiceRecord.InPrice = wareCost;
								records.Add(invoiceRecord);
								unitErrors.Clear();
								break;
							}
							else
							{
								var err = new OperationResult(SyncNoticeCodes.WrongUnit, SyncNotice.Format(SyncNoticeCodes.WrongUnit, priceListItem.NativeProduct.Name,
									priceListItem.NativeProduct.Code, row.UnitName, row.RowId));
								unitErrors.Add(err);
							}
						}

						// Empty after a match. If no item matched, one WrongUnit error per item is
						// kept; three non-matching items give three errors.
						unitErrors.ForEach(errList.Add);
					}
					else
					{
						var err = new OperationResult(SyncNoticeCodes.WrongProductsRelation, SyncNotice.Format(SyncNoticeCodes.WrongProductsRelation,
							row.WareName, row.WareId, row.RowId));
						errList.Add(err);
					}
				}
				else if (!brarovoProduct.Any())
				{
					var err = new OperationResult(SyncNoticeCodes.ProductIsNull, SyncNotice.Format(SyncNoticeCodes.ProductIsNull, row.WareName,
						row.WareId, row.RowId));
					errList.Add(err);
				}
				else
				{
					var err = new OperationResult(SyncNoticeCodes.MoreThanOneOuterProduct, SyncNotice.Format(SyncNoticeCodes.MoreThanOneOuterProduct, row.WareId, row.RowId));
					errList.Add(err);
				}
			}

			return errList;
		}

		private OperationResult CreateDocument(BindingList<InvoiceRecord> records, User supplier, Store store, DateTime DocDate, string DocumentNumber, string IncomingDocNo, out IncomingInvoice invoice)
		{
			var operationResult = new OperationResult(true, true);
			invoice = null;
			try
			{
				// The document time comes from the company's default time for incoming invoices on
				// the header date.
				var invoiceTime = CompanySetup.INSTANCE.GetDocumentDefaultTime(DocumentType.INCOMING_INVOICE, DocDate);

				invoice = (IncomingInvoice)builder.CreateInvoice(GuidGenerator.Next(), invoiceTime, DocumentStatus.VALID, DocumentNumber, supplier,
					dueDate: null, employeeConfirmed: null, employeeProxied: null, responsibleEmployee: null, store: store, records: records);

				// The number from the source is stored as the incoming number. It ties the invoice
				// to its header and is what uncreatedDocuments compares.
				invoice.IncomingDocumentNumber = IncomingDocNo;
				invoice.IncomingDate = DocDate;
				invoice.Comment = "Накладная из Монолита";
			}
			catch (Exception ex)
			{
				operationResult.SetError(SyncNoticeCodes.SystemErr, ex.Message);
				logWrapper.Log.Error(ex.Message, ex);
			}

			return operationResult;
		}

		private OperationResult CreateDeletedDocumentStub(User supplier, Store store, DateTime DocDate, string DocumentNumber, string IncomingDocNo, out IncomingInvoice invoice)
		{
			var operationResult = new OperationResult(true, true);
			// Starts as an empty invoice so the out value is never null, even if building throws.
			invoice = new IncomingInvoice();
			try
			{
				var invoiceTime = CompanySetup.INSTANCE.GetDocumentDefaultTime(DocumentType.INCOMING_INVOICE, DocDate);

				invoice = (IncomingInvoice)builder.CreateInvoice(GuidGenerator.Next(), invoiceTime, DocumentStatus.VALID, DocumentNumber, supplier,
					dueDate: null, employeeConfirmed: null, employeeProxied: null, responsibleEmployee: null, store: store, records: new BindingList<InvoiceRecord>());

				invoice.IncomingDocumentNumber = IncomingDocNo;
				invoice.IncomingDate = DocDate;
				// The stub is built as VALID with no records, then switched to DELETED. That
				// status makes the summary and log report it as removed.
				invoice.Status = DocumentStatus.DELETED;
			}
			catch (Exception ex)
			{
				operationResult.SetError(SyncNoticeCodes.SystemErr, ex.Message);
				logWrapper.Log.Error(ex.Message, ex);
			}

			return operationResult;
		}
	}
}
