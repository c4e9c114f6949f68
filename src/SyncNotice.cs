/*
 * Pairs a notice code with a message and keeps a static table of message templates, one for each
 * code listed, with numbered placeholders. Format fills a code's template through String.Format,
 * and Info returns the raw template. Instances only carry a code and message, which callers such
 * as OperationResult fill in.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Integration.Monolit {
    internal class SyncNotice {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<SyncNoticeCodes, string> map;
        /// <summary>
        /// Dictionary.Add throws on a repeated key, so listing a code twice would make the type
        /// fail to initialize.
        /// </summary>
        static SyncNotice() {
            map = new Dictionary<SyncNoticeCodes, string>();
            map.Add(SyncNoticeCodes.MoreThanOneRestaurant,          "В таблице BraratroStoreMapping более одного соответствия для ресторана \"{0}\", удалите лишние.");
            map.Add(SyncNoticeCodes.WrongIsDeleted,                 "Параметр BraratroDocumentHeader.IsDeleted имеет не корректное значение \"{0}\". RowId={1}.");
            map.Add(SyncNoticeCodes.MoreThanOneSupplier,            "В таблице BraratroAllowedSuppliers более одного соответствия для поставщика \"{0}\", удалите лишние.");
            map.Add(SyncNoticeCodes.WrongSupplierRelation,          "В таблице BraratroAllowedSuppliers нет соответствия для поставщика {0}.");
            map.Add(SyncNoticeCodes.SupplierIsNull,                 "В Chain нет поставщика с кодом {0}.");
            map.Add(SyncNoticeCodes.SupplierIsDeleted,              "Поставщик с кодом {0}, в Chain удалён.");
            map.Add(SyncNoticeCodes.WrongSupplierCode,              "В таблице BraratroAllowedSuppliers для поставщика \"{0}\", не указан код в поле BraratroSupplierName.");
            map.Add(SyncNoticeCodes.DepIsNull,                      "В Chain нет ТП с кодом \"{0}\".");
            map.Add(SyncNoticeCodes.DepIsDeleted,                   "ТП с кодом \"{0}\", в Chain удалёно.");
            map.Add(SyncNoticeCodes.WrongDepCode,                   "В таблице BraratroStoreMapping не указан код в поле BraratroRestaurantId для ресторана \"{0}\".");
            // Takes three arguments, in this order: the department, the store, and the restaurant.
            map.Add(SyncNoticeCodes.StoreIsNull,                    "У ТП \"{0}\" в Chain нет склада \"{1}\", указанного в таблице BraratroStoreMapping для ресторана \"{2}\" или у ТП более 2-х складов.");
            map.Add(SyncNoticeCodes.InvoiceIsEmpty,                 "Накладная не содержит записей. ");
            map.Add(SyncNoticeCodes.WrongMappingRelation,           "В таблице BraratroStoreMapping нет соответствия для {0} ресторана(ов): \"{1}\".");
            map.Add(SyncNoticeCodes.WrongUnit,                      "Для товара \"{0}\" (артикул {1}) не создана оответствующая фасовка \"{2}\" или не выбрана при связке с товаром поставщика. RowId={3}.");
            map.Add(SyncNoticeCodes.WrongProductsRelation,          "Для товара из Монолита \"{0}\" (код {1}) не создана привязка к товару в Chain. RowId={2}.");
            map.Add(SyncNoticeCodes.ProductIsNull,                  "В Chain нет внешнего продукта \"{0}\", код {1}. RowId={2}.");
            map.Add(SyncNoticeCodes.MoreThanOneOuterProduct,        "В системе Chain существует несколько товаров с кодом {0}, с таким кодом должен быть только один товар. RowId={1}.");
            map.Add(SyncNoticeCodes.CantRemoveAllInvoices,          "Не удалось удалить все накладные с IncomingDocumentNumber = {0}.");
            map.Add(SyncNoticeCodes.WrongTotalCostOrNds,            "Один из параметров BraratroDocumentHeader.TotalCost или BraratroDocumentHeader.NDS не задан, невозможно сравнить со значеними полученными в Chain.");
            map.Add(SyncNoticeCodes.WrongValuesSum,                 "Общая сумма по накладной в Монолите \"{0}\" не совпадает с общей суммой \"{1}\" в Chain.");
            map.Add(SyncNoticeCodes.WrongValuesNds,                 "Общая сумма НДС по накладной в Монолите \"{0}\" не совпадает с общей суммой НДС \"{1}\" в Chain.");
            map.Add(SyncNoticeCodes.FailSetIsDone,                  "Не удалось выставить статус \"Отработано\" для накладных: {0}. Это может привести к созданию лишних накладных. Свяжитесь с администратором БД.");
            // Takes three arguments; for example, Format(SyncResult, "a", "b", "c") gives "a - b:
            // c".
            map.Add(SyncNoticeCodes.SyncResult,                     "{0} - {1}: {2}");
            map.Add(SyncNoticeCodes.CantFindAnyInvoicesWithDocNo,   "Нет созданных накладных с IncomingDocumentNumber = {0} в открытом периоде. Если накладная лежит в закрытом периоде, это может быть причиной расхождения данных.");
            map.Add(SyncNoticeCodes.CantImplementCreateOrDelete,    "{0}. Не удалось обработать накладные, RowId(s): {1}.");
        }

        /// <summary>
        /// Leaves Message null and Code at its default value.
        /// </summary>
        public SyncNotice() { }

        /// <summary>
        /// The message comes first and the code second, the reverse of OperationResult's error
        /// constructor.
        /// </summary>
        public SyncNotice(string msg, SyncNoticeCodes code) {
            this.Message = msg;
            this.Code = code;
        }

        public string Message { get; set; }

        public SyncNoticeCodes Code { get; set; }

        /// <summary>
        /// Throws KeyNotFoundException for any code that has no entry in the table.
        /// </summary>
        public static string Info(SyncNoticeCodes code) {
            return map[code];
        }

        /// <summary>
        /// Fails with KeyNotFoundException for a code that is not in the table, and with
        /// FormatException when args has fewer items than the highest placeholder index needs;
        /// extra args are ignored.
        /// </summary>
        public static string Format(SyncNoticeCodes code, params object[] args) {
            return String.Format(map[code], args);
        }
    }
}
