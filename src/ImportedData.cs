/*
 * A typed DataSet of nine tables: the constructor creates each table and keeps it both in Tables
 * and in its own property. Each table class declares its columns with their CLR types through the
 * shared TypedTable base. Each table also overrides NewRowFromBuilder, so every row the table
 * makes, including rows Fill adds, is that table's row class. The row classes read a column
 * through the indexer and cast it to the type the table gave it, so the column types and the casts
 * must stay in step.
 */
using System;
using System.Data;

namespace Brarovo.Integration.Monolit
{
	/// <summary>
	/// Typed DataSet that the synchronizers fill with SqlDataAdapter.Fill. Fill maps result columns
	/// to table columns by name, so each table's columns carry exactly the names its query returns
	/// ("CompanyName#Rus", "is_mya", ...). A typed getter of a null value throws
	/// InvalidCastException, so callers check the IsXNull() method first.
	/// </summary>
	public class ImportedData : DataSet
	{
		/// <summary>
		/// Each table is added to Tables and stored in its property in one expression, so
		/// ImportedData.Ware and Tables["Ware"] are the same object. The table names must stay
		/// distinct, since DataTableCollection.Add throws DuplicateNameException on a repeated
		/// name.
		/// </summary>
		public ImportedData()
		{
			// DataSetName becomes the root element name when the set is written with WriteXml or
			// GetXml.
			DataSetName = "ImportedData";
			Tables.Add(ServerInfo = new ServerInfoDataTable());
			Tables.Add(Tree = new TreeDataTable());
			Tables.Add(Unit = new UnitDataTable());
			Tables.Add(Ware = new WareDataTable());
			Tables.Add(CompanyInfo = new CompanyInfoDataTable());
			Tables.Add(BraratroDocumentHeader = new BraratroDocumentHeaderDataTable());
			Tables.Add(BraratroAllowedSuppliers = new BraratroAllowedSuppliersDataTable());
			Tables.Add(BraratroStoreMapping = new BraratroStoreMappingDataTable());
			Tables.Add(BraratroDocumentLines = new BraratroDocumentLinesDataTable());
		}

		/// <summary>
		/// These get-only properties are assigned only in the constructor, so they never change and
		/// never hold a table outside Tables.
		/// </summary>
		public ServerInfoDataTable ServerInfo { get; }
		public TreeDataTable Tree { get; }
		public UnitDataTable Unit { get; }
		public WareDataTable Ware { get; }
		public CompanyInfoDataTable CompanyInfo { get; }
		public BraratroDocumentHeaderDataTable BraratroDocumentHeader { get; }
		public BraratroAllowedSuppliersDataTable BraratroAllowedSuppliers { get; }
		public BraratroStoreMappingDataTable BraratroStoreMapping { get; }
		public BraratroDocumentLinesDataTable BraratroDocumentLines { get; }

		/// <summary>
		/// Common part of the typed tables: the row type, Count and column creation.
		/// </summary>
		public abstract class TypedTable<TRow> : DataTable where TRow : DataRow
		{
			/// <summary>
			/// The name given here is the TableName under which Tables finds the table.
			/// </summary>
			protected TypedTable(string tableName) : base(tableName) { }

			/// <summary>
			/// Mirrors Rows.Count, so an empty table gives 0.
			/// </summary>
			public int Count => Rows.Count;

			/// <summary>
			/// Adds every name as a column of type T, in the order given, so the column ordinals
			/// follow the order of the calls. In Ware, for example, nine string columns come first,
			/// so OpCode is ordinal 9 and OperationTime is 10. A repeated name throws
			/// DuplicateNameException.
			/// </summary>
			protected void Add<T>(params string[] columnNames)
			{
				foreach (var name in columnNames)
					Columns.Add(name, typeof(T));
			}

			/// <summary>
			/// DataTable uses this as its row type. Each subclass's NewRowFromBuilder must
			/// therefore return this same TRow.
			/// </summary>
			protected override Type GetRowType() => typeof(TRow);
		}

		public class ServerInfoDataTable : TypedTable<ServerInfoRow>
		{
			public ServerInfoDataTable() : base("ServerInfo")
			{
				Add<DateTime>("ServerDateTime");
			}

			/// <summary>
			/// Every row this table creates comes through here, so casting one of its rows to
			/// ServerInfoRow succeeds.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ServerInfoRow(builder);
		}

		public class TreeDataTable : TypedTable<TreeRow>
		{
			public TreeDataTable() : base("Tree")
			{
				// All six Tree columns are strings, including TreeClassId and TreeIntId. TreeRow
				// has getters for only three of them; the rest are read by name.
				Add<string>("TreeId", "OwnerId", "TreeName#Rus", "Tree_Object", "TreeClassId", "TreeIntId");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new TreeRow(builder);
		}

		public class UnitDataTable : TypedTable<UnitRow>
		{
			public UnitDataTable() : base("Unit")
			{
				// UnitRow declares no getters, so both Unit columns are read through the DataRow
				// indexer.
				Add<string>("UnitId", "UnitName#Rus");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new UnitRow(builder);
		}

		public class WareDataTable : TypedTable<WareRow>
		{
			public WareDataTable() : base("Ware")
			{
				Add<string>("BaseUnitId", "Description", "DefaultDespatchUnitId", "ShortName", "Type", "WareId",
					"WareName#Rus", "WareName#Eng", "TreeId");
				// OpCode must stay int, because WareRow.OpCode unboxes it with (int). Unboxing
				// needs the exact type, so a long column would make that getter throw even for a
				// non-null value.
				Add<int>("OpCode");
				Add<DateTime>("OperationTime");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new WareRow(builder);
		}

		public class CompanyInfoDataTable : TypedTable<CompanyInfoRow>
		{
			public CompanyInfoDataTable() : base("CompanyInfo")
			{
				// Email, FaxNumber and FirmCode have no getter in CompanyInfoRow and are reached
				// only by name.
				Add<string>("Comment", "ElementId", "CompanyName#Rus", "Email", "FaxNumber", "FirmCode",
					"PhoneNumber", "TaxCode", "TaxReason", "Location#Rus");
				Add<int>("OpCode");
				Add<DateTime>("OperationTime");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CompanyInfoRow(builder);
		}

		public class BraratroDocumentHeaderDataTable : TypedTable<BraratroDocumentHeaderRow>
		{
			public BraratroDocumentHeaderDataTable() : base("BraratroDocumentHeader")
			{
				Add<DateTime>("DocDate");
				Add<string>("DocNo", "DocumentNumber");
				// is_mya is an int column and IsDeleted a string one, matching the casts in
				// BraratroDocumentHeaderRow.
				Add<int>("is_mya");
				Add<string>("IsDeleted");
				Add<DateTime>("LoadDate");
				Add<string>("RestaurantId");
				// RowId is long here and in BraratroDocumentLines, matching the (long) casts in
				// both row classes.
				Add<long>("RowId");
				Add<string>("SenderId");
				// TotalCost and NDS are the only header columns whose row class offers IsNull
				// checks.
				Add<decimal>("TotalCost", "NDS");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new BraratroDocumentHeaderRow(builder);
		}

		public class BraratroAllowedSuppliersDataTable : TypedTable<BraratroAllowedSuppliersRow>
		{
			public BraratroAllowedSuppliersDataTable() : base("BraratroAllowedSuppliers")
			{
				// Only BraratroSupplierName has a getter in the row class; MonolitSupplierID is
				// read by name.
				Add<string>("BraratroSupplierName", "MonolitSupplierID");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new BraratroAllowedSuppliersRow(builder);
		}

		public class BraratroStoreMappingDataTable : TypedTable<BraratroStoreMappingRow>
		{
			public BraratroStoreMappingDataTable() : base("BraratroStoreMapping")
			{
				// BraratroStoreMappingRow gives no getter for RestaurantId, and none of the three
				// columns has a null check.
				Add<string>("RestaurantId", "BraratroRestaurantId", "BraratroStoreName");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new BraratroStoreMappingRow(builder);
		}

		public class BraratroDocumentLinesDataTable : TypedTable<BraratroDocumentLinesRow>
		{
			public BraratroDocumentLinesDataTable() : base("BraratroDocumentLines")
			{
				Add<string>("DocNo");
				Add<DateTime>("LoadDate");
				Add<decimal>("NDS", "Quantity");
				Add<long>("RowId");
				Add<string>("UnitName");
				Add<decimal>("WareCost");
				// Line columns are not in the order of BraratroDocumentHeader's shared names. Code
				// that reads them by ordinal instead of by name must follow the order of these
				// calls.
				Add<string>("WareId", "WareName");
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new BraratroDocumentLinesRow(builder);
		}

		public class ServerInfoRow : DataRow
		{
			/// <summary>
			/// The constructor is internal, so outside this assembly rows can only be made through
			/// the table's NewRow or Fill.
			/// </summary>
			internal ServerInfoRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// There is no IsNull method for ServerDateTime, so a row whose value is missing throws
			/// when this is read.
			/// </summary>
			public DateTime ServerDateTime => (DateTime)this["ServerDateTime"];
		}

		public class TreeRow : DataRow
		{
			internal TreeRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// TreeId has no null check beside it, unlike OwnerId and the Russian name.
			/// </summary>
			public string TreeId => (string)this["TreeId"];
			public string OwnerId => (string)this["OwnerId"];
			/// <summary>
			/// This reads the column literally named "TreeName#Rus".
			/// </summary>
			public string _TreeName_Rus => (string)this["TreeName#Rus"];

			/// <summary>
			/// IsNull takes the column name, so these names must match the names given in
			/// TreeDataTable exactly. A misspelt name throws ArgumentException rather than
			/// returning false.
			/// </summary>
			public bool IsOwnerIdNull() => IsNull("OwnerId");
			public bool Is_TreeName_RusNull() => IsNull("TreeName#Rus");
		}

		public class UnitRow : DataRow
		{
			internal UnitRow(DataRowBuilder builder) : base(builder) { }
		}

		public class WareRow : DataRow
		{
			internal WareRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// Description is cast to string without a check. A caller must test IsDescriptionNull
			/// first, as it must for each getter paired with an IsNull method below.
			/// </summary>
			public string Description => (string)this["Description"];
			public string DefaultDespatchUnitId => (string)this["DefaultDespatchUnitId"];
			public string Type => (string)this["Type"];
			/// <summary>
			/// WareId has no null check, so a row must carry a WareId before this is read.
			/// </summary>
			public string WareId => (string)this["WareId"];
			public string _WareName_Rus => (string)this["WareName#Rus"];
			public string _WareName_Eng => (string)this["WareName#Eng"];
			public string TreeId => (string)this["TreeId"];
			/// <summary>
			/// OpCode has no null check, so Ware rows are expected to carry an OpCode.
			/// </summary>
			public int OpCode => (int)this["OpCode"];

			public bool IsDescriptionNull() => IsNull("Description");
			public bool IsDefaultDespatchUnitIdNull() => IsNull("DefaultDespatchUnitId");
			public bool IsTypeNull() => IsNull("Type");
			public bool Is_WareName_RusNull() => IsNull("WareName#Rus");
			public bool Is_WareName_EngNull() => IsNull("WareName#Eng");
			public bool IsTreeIdNull() => IsNull("TreeId");
		}

		public class CompanyInfoRow : DataRow
		{
			internal CompanyInfoRow(DataRowBuilder builder) : base(builder) { }

			public string Comment => (string)this["Comment"];
			/// <summary>
			/// ElementId, like OpCode, has no IsNull method beside it.
			/// </summary>
			public string ElementId => (string)this["ElementId"];
			public string _CompanyName_Rus => (string)this["CompanyName#Rus"];
			public string PhoneNumber => (string)this["PhoneNumber"];
			public string TaxCode => (string)this["TaxCode"];
			public string TaxReason => (string)this["TaxReason"];
			public string _Location_Rus => (string)this["Location#Rus"];
			public int OpCode => (int)this["OpCode"];

			public bool IsCommentNull() => IsNull("Comment");
			public bool Is_CompanyName_RusNull() => IsNull("CompanyName#Rus");
			public bool IsPhoneNumberNull() => IsNull("PhoneNumber");
			public bool IsTaxCodeNull() => IsNull("TaxCode");
			public bool IsTaxReasonNull() => IsNull("TaxReason");
			public bool Is_Location_RusNull() => IsNull("Location#Rus");
		}

		public class BraratroDocumentHeaderRow : DataRow
		{
			internal BraratroDocumentHeaderRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// DocDate, DocNo, DocumentNumber, is_mya, IsDeleted, LoadDate, RestaurantId, RowId and
			/// SenderId have no null checks. Each must hold a value in any row whose getter is
			/// read.
			/// </summary>
			public DateTime DocDate => (DateTime)this["DocDate"];
			public string DocNo => (string)this["DocNo"];
			public string DocumentNumber => (string)this["DocumentNumber"];
			public int is_mya => (int)this["is_mya"];
			public string IsDeleted => (string)this["IsDeleted"];
			public DateTime LoadDate => (DateTime)this["LoadDate"];
			public string RestaurantId => (string)this["RestaurantId"];
			public long RowId => (long)this["RowId"];
			public string SenderId => (string)this["SenderId"];
			/// <summary>
			/// TotalCost and NDS unbox as decimal. Test IsTotalCostNull and IsNDSNull before
			/// reading them.
			/// </summary>
			public decimal TotalCost => (decimal)this["TotalCost"];
			public decimal NDS => (decimal)this["NDS"];

			public bool IsTotalCostNull() => IsNull("TotalCost");
			public bool IsNDSNull() => IsNull("NDS");
		}

		public class BraratroAllowedSuppliersRow : DataRow
		{
			internal BraratroAllowedSuppliersRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// This is the only getter of the row, and it is guarded by IsBraratroSupplierNameNull.
			/// </summary>
			public string BraratroSupplierName => (string)this["BraratroSupplierName"];

			public bool IsBraratroSupplierNameNull() => IsNull("BraratroSupplierName");
		}

		public class BraratroStoreMappingRow : DataRow
		{
			internal BraratroStoreMappingRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// Both getters cast without a null check.
			/// </summary>
			public string BraratroRestaurantId => (string)this["BraratroRestaurantId"];
			public string BraratroStoreName => (string)this["BraratroStoreName"];
		}

		public class BraratroDocumentLinesRow : DataRow
		{
			internal BraratroDocumentLinesRow(DataRowBuilder builder) : base(builder) { }

			/// <summary>
			/// NDS and WareCost have null checks; Quantity, RowId, UnitName, WareId and WareName do
			/// not.
			/// </summary>
			public decimal NDS => (decimal)this["NDS"];
			public decimal Quantity => (decimal)this["Quantity"];
			public long RowId => (long)this["RowId"];
			public string UnitName => (string)this["UnitName"];
			public decimal WareCost => (decimal)this["WareCost"];
			public string WareId => (string)this["WareId"];
			public string WareName => (string)this["WareName"];

			/// <summary>
			/// These pair with the NDS and WareCost getters above.
			/// </summary>
			public bool IsNDSNull() => IsNull("NDS");
			public bool IsWareCostNull() => IsNull("WareCost");
		}
	}
}
