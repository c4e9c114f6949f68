/*
 * Declares the steps of a document export and the numeric codes for sync notices.
 */
namespace Brarovo.Integration.Monolit
{
	internal enum ExportState
	{
		/// <summary>
		/// Only the first member is given a value, so the rest follow in declaration order from 1
		/// to Exit at 10.
		/// </summary>
		CheckIsDeleted = 0,
		GetSupplierInBraratroAllowedSuppliers,
		GetSupplierInBraratro,
		GetRestaurantStoreInBraratroStoreMapping,
		GetRestaurantInBraratro,
		GetStoreInBraratro,
		GetGoodsInBraratroDocumentLines,
		GetGoodsInBraratro,
		DeleteDocument,
		CreateDocument,
		Exit
	}

	internal enum SyncNoticeCodes
	{
		/// <summary>
		/// Codes 1 to 25 are numbered by hand, and SystemErr stands apart at 100.
		/// </summary>
		MoreThanOneRestaurant = 1,
		WrongIsDeleted = 2,
		MoreThanOneSupplier = 3,
		WrongSupplierRelation = 4,
		SupplierIsNull = 5,
		SupplierIsDeleted = 6,
		WrongSupplierCode = 7,
		DepIsNull = 8,
		DepIsDeleted = 9,
		WrongDepCode = 10,
		StoreIsNull = 11,
		InvoiceIsEmpty = 12,
		WrongMappingRelation = 13,
		WrongUnit = 14,
		WrongProductsRelation = 15,
		ProductIsNull = 16,
		MoreThanOneOuterProduct = 17,
		CantRemoveAllInvoices = 18,
		WrongTotalCostOrNds = 19,
		WrongValuesSum = 20,
		WrongValuesNds = 21,
		FailSetIsDone = 22,
		SyncResult = 23,
		CantFindAnyInvoicesWithDocNo = 24,
		CantImplementCreateOrDelete = 25,
		SystemErr = 100
	}
}
