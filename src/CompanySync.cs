/*
 * Reads company change-log rows newer than a given time from a SQL Server database and turns them
 * into User entities that are sent to the import service in one batch. SyncronizeUserData runs the
 * query, fills a typed table and passes it to UpdateCompanies. UpdateCompanies loads the existing
 * id mappings and users, keeps only the last logged operation for each element, and queues
 * deletions, updates, new users and new mappings. UpdateCompanies logs through the static
 * logWrapper, which SyncronizeUserData sets, so it must run after that assignment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Data.SqlClient;

using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.Framework.Data;


namespace Brarovo.Integration.Monolit {
    static class CompanySync {
        /// <summary>
        /// Shared by every call; the latest SyncronizeUserData call decides which log
        /// UpdateCompanies writes to.
        /// </summary>
        private static LogWrapper logWrapper;

        /// <summary>
        /// The left joins keep a log row even when its Company or Address row is missing, so those
        /// columns can come back null. Ordering by ElementId and then OperationTime is what lets
        /// UpdateCompanies treat the last row of each ElementId run as the newest operation.
        /// </summary>
        private const String companySqlQuery =
            "SELECT O.Comment, CL.ElementId, O.CompanyName#Rus, O.Email, O.FaxNumber, O.FirmCode, " +
                "O.PhoneNumber, O.TaxCode, O.TaxReason, A.Location#Rus, CL.OpCode, CL.OperationTime " +
            "FROM ClassUpdateLog CL " +
            "LEFT OUTER JOIN Company O ON CL.Tree_Object='CompanyTree' " +
                "AND CL.TreeClassId='CompanyType' AND CL.ElementId=O.CompanyId " +

            "LEFT OUTER JOIN Address A ON O.AddressId=A.AddressId " +

            "WHERE CL.TreeId IN ('02') " +
            "AND CL.OperationTime > @opTime " +
            "AND CL.ElementId IS NOT NULL " +
            "AND CL.Tree_Object='CompanyTree' AND CL.TreeClassId='CompanyType' " +

            "ORDER BY CL.ElementId, CL.OperationTime";

        internal static void SyncronizeUserData(
            SqlConnection monolitConnection,
            DateTime? lastUpdateTime,
            LogWrapper logWrp) {

            logWrapper = logWrp;

            // A null lastUpdateTime binds 1753-01-01, the earliest value SQL Server's datetime
            // type accepts, so every log row is read.
            SqlCommand sqlCommand = new SqlCommand(companySqlQuery, monolitConnection);

            // Дата, от которой ведется синхронизация
            sqlCommand.Parameters.AddWithValue("@opTime", lastUpdateTime.HasValue ?
                                                            (object)lastUpdateTime : new DateTime(1753, 1, 1));
            // The timeout is in seconds, so the query may run for up to 30 minutes.
            sqlCommand.CommandTimeout = 1800;

            // Fill opens the connection itself if it is closed and closes it again afterwards.
            SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand);
            ImportedData importedData = new ImportedData();

            // Заполняем таблицу полученными данными
            sqlDataAdapter.Fill(importedData.CompanyInfo);

            UpdateCompanies(importedData);
        }

        private static void UpdateCompanies(ImportedData data) {
            List<MappingElement> uploadedCompanies = TransferServiceClientFactory.ImportService
                .GetMappingElementsAll(MonolitPlugin.TRANSFER_TYPE, typeof(User).Name).CallSync();

            // Column "ElementId" as externalElementId, company.Id as NativeElementId
            SortedDictionary<String, MappingElement> companiesMap = new SortedDictionary<String, MappingElement>();
            // If two mappings share an ExternalElementId, the later one in the list wins.
            foreach (MappingElement uploadedCompany in uploadedCompanies) {
                companiesMap[uploadedCompany.ExternalElementId] = uploadedCompany;
            }

            // Collects entities and new mappings for the whole run; nothing is sent until
            // ImportEntities after the loop.
            SimpleEntityImporter companyImporter = new SimpleEntityImporter(MonolitPlugin.TRANSFER_TYPE,
                MonolitPlugin.TRANSFER_NAME, true, typeof(User).Name);

            uint newCount = 0;
            uint updateCount = 0;
            uint deletedCount = 0;
            uint passedCount = 0;

            ReadOnlyCollection<User> companies =
                EntityManager.INSTANCE.GetAll<User>();

            // Разбираем все строки или группы
            for (int i = 0; i < data.CompanyInfo.Rows.Count; i++) {
                ImportedData.CompanyInfoRow companyRow =
                    (ImportedData.CompanyInfoRow)data.CompanyInfo.Rows[i];

                // Skipping a row whose successor has the same ElementId keeps only the newest
                // operation. For example, rows A@t1, A@t2 and B@t1 process only A@t2 and B@t1.
                if (i < data.CompanyInfo.Rows.Count - 1 &&
                    ((ImportedData.CompanyInfoRow)data.CompanyInfo.Rows[i + 1]).ElementId == companyRow.ElementId) {
                    continue;
                }

                Guid? companyId = null;

                if (companiesMap.ContainsKey(companyRow.ElementId)) {
                    companyId = companiesMap[companyRow.ElementId].NativeElementId;
                }

                // A delete queues a user flagged Deleted only when a mapping exists; an unmapped
                // delete is counted as passed and sends nothing.
                if (companyRow.OpCode == (int)MonolitPlugin.OpCode.Delete) { // DELETE
                    if (companyId != null) {
                        User user = new User((Guid)companyId, new LocalizableValue(
                            companyRow.Is_CompanyName_RusNull() ? "" : companyRow._CompanyName_Rus),
                            null, "", null);
                        user.Deleted = true;
                        companyImporter.EntitiesToImport.Add(new ByValue<PersistedEntity>(user));
                        ++deletedCount;
                    } else {
                        ++passedCount;
                    }

                    continue;
                }


                // Two fresh Guids are made: one becomes the User Id, the other the id of the
                // mapping that links that Id to ElementId.
                if (companyId == null) { // То есть новое значение
                    companyId = Guid.NewGuid();

                    companyImporter.NewMappingElements.Add(
                        new MappingElement(Guid.NewGuid(),
                            MonolitPlugin.TRANSFER_TYPE, typeof(User).Name, (Guid)companyId, companyRow.ElementId));
                    ++newCount;
                } else {
                    ++updateCount;
                }

                User updatedOrNewUser = null;
                // A linear scan of all users for each row. A mapped id with no matching user falls
                // through to a new User with that same Id.
                foreach (User  user in companies) {
                    if (user.Id == companyId) {
                        updatedOrNewUser = (User)user.CreateCopy();
                    }
                }

                if (updatedOrNewUser == null) {
                    updatedOrNewUser = new User();
                    updatedOrNewUser.Id = (Guid)companyId;
                }

                updatedOrNewUser.Name = new LocalizableValue(
                    companyRow.Is_CompanyName_RusNull() ? "" : companyRow._CompanyName_Rus);
                    
                updatedOrNewUser.Supplier = true;

                updatedOrNewUser.Company = companyRow.Is_CompanyName_RusNull() ? "" : companyRow._CompanyName_Rus;
                updatedOrNewUser.Address = companyRow.Is_Location_RusNull() ? "" : companyRow._Location_Rus;
                updatedOrNewUser.Phone = companyRow.IsPhoneNumberNull() ? "" : companyRow.PhoneNumber;

                // The tax code and tax reason are joined by " / ", and the comment follows on a
                // new line. With TaxCode 123, TaxReason 456 and Comment x the note is "ИНН 123 /
                // КПП 456\nx"; with only a comment it is just x.
                String supplierNotes = String.Empty;
                if (!companyRow.IsTaxCodeNull()) {
                    supplierNotes += "ИНН " + companyRow.TaxCode;
                }
                if (!companyRow.IsTaxReasonNull()) {
                    if (!String.IsNullOrEmpty(supplierNotes)) {
                        supplierNotes += " / ";
                    }
                    supplierNotes += "КПП " + companyRow.TaxReason;
                }
                if (!companyRow.IsCommentNull()) {
                    if (!String.IsNullOrEmpty(supplierNotes)) {
                        supplierNotes += "\n";
                    }

                    supplierNotes += companyRow.Comment;
                }

                updatedOrNewUser.Note = supplierNotes;
                    
                companyImporter.EntitiesToImport.Add(new ByValue<PersistedEntity>(updatedOrNewUser));
            }

            // A single call sends every queued entity and new mapping; the counts are logged after
            // it returns.
            TransferServiceClientFactory.ImportService.ImportEntities(companyImporter, false).CallSync();

            logWrapper.Log.InfoFormat("Company successfully exported: new=" + newCount 
                + ", updated=" + updateCount + ", deleted=" + deletedCount + ", passed=" + passedCount);
        }
    }
}
