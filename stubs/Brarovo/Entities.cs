// Stand-in of the back office's entities, written for this project: the members the plug-in uses.
// In the data file an entity refers to another by its id (the ...Id attributes).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Framework.Data;

namespace Brarovo.Data
{
    public class LocalizableValue
    {
        public LocalizableValue()
        {
        }

        public LocalizableValue(string local)
        {
            Local = local;
        }

        [XmlText]
        public string Local { get; set; }

        public override string ToString()
        {
            return Local;
        }
    }

    /// <summary>
    /// An entity with a name.
    /// </summary>
    public abstract class NamedEntity : PersistedEntity
    {
        public LocalizableValue Name { get; set; }

        [XmlIgnore]
        public string NameLocal
        {
            get { return Name?.Local; }
        }
    }

    public class MeasureUnit : NamedEntity
    {
        [XmlAttribute]
        public bool MainUnit { get; set; }

        public LocalizableValue FullName { get; set; }
    }

    public class Department : NamedEntity
    {
        /// <summary>
        /// The department's code.
        /// </summary>
        [XmlAttribute]
        public string DepartmentId { get; set; }

        public List<Store> GetDepartmentStoresByHierarchy()
        {
            return EntityManager.INSTANCE.GetAllNotDeleted<Store>().Where(s => s.ParentDepartmentId == Id).ToList();
        }
    }

    public class Store : NamedEntity
    {
        [XmlAttribute]
        public string Code { get; set; }

        [XmlAttribute]
        public Guid ParentDepartmentId { get; set; }
    }

    public enum UserType
    {
        EMPLOYEE,
        SUPPLIER
    }

    public class User : NamedEntity
    {
        public User()
        {
        }

        public User(Guid id, LocalizableValue name, string login, string code, Department department)
        {
            Id = id;
            Name = name;
            Code = code;
        }

        [XmlAttribute]
        public string Code { get; set; }

        [XmlAttribute]
        public bool Supplier { get; set; }

        [XmlIgnore]
        public UserType UserType
        {
            get { return Supplier ? UserType.SUPPLIER : UserType.EMPLOYEE; }
        }

        public string Company { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Note { get; set; }
    }

    public enum ProductGroupType
    {
        NORMAL
    }

    public class ProductGroup : NamedEntity
    {
        public ProductGroup()
        {
        }

        public ProductGroup(Guid id, LocalizableValue name, string description, string num, ProductGroup parent, string code, ProductGroupType type)
        {
            Id = id;
            Name = name;
            Description = description;
            Num = num;
            ParentId = parent?.Id ?? Guid.Empty;
            Code = code;
            Type = type;
        }

        public string Description { get; set; }

        [XmlAttribute]
        public string Num { get; set; }

        [XmlAttribute]
        public string Code { get; set; }

        [XmlAttribute]
        public Guid ParentId { get; set; }

        [XmlAttribute]
        public ProductGroupType Type { get; set; }
    }

    public enum ProductType
    {
        GOODS,
        OUTER
    }

    public class Container
    {
        public Container()
        {
        }

        public Container(Guid id, string name, decimal count, decimal weight, decimal fullWeight)
        {
            Id = id;
            Name = name;
            Count = count;
            Weight = weight;
            FullWeight = fullWeight;
        }

        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public decimal Count { get; set; }

        [XmlAttribute]
        public decimal Weight { get; set; }

        [XmlAttribute]
        public decimal FullWeight { get; set; }
    }

    public class Product : NamedEntity
    {
        public string Description { get; set; }

        [XmlAttribute]
        public string Num { get; set; }

        [XmlAttribute]
        public string Code { get; set; }

        public string FullName { get; set; }
        public string NameEnglish { get; set; }
        public string FullNameEnglish { get; set; }

        [XmlAttribute]
        public ProductType Type { get; set; }

        [XmlAttribute]
        public decimal UnitWeight { get; set; }

        [XmlAttribute]
        public Guid MainUnitId { get; set; }

        [XmlIgnore]
        public MeasureUnit MainUnit
        {
            get { return EntityManager.INSTANCE.Get<MeasureUnit>(MainUnitId); }
            set { MainUnitId = value?.Id ?? Guid.Empty; }
        }

        public List<Container> Containers { get; set; } = new List<Container>();

        public static List<Product> GetAllNotDeletedProducts()
        {
            return EntityManager.INSTANCE.GetAllNotDeleted<Product>().ToList();
        }
    }

    public class SupplierPriceListItem
    {
        [XmlAttribute]
        public Guid SupplierProductId { get; set; }

        [XmlAttribute]
        public Guid NativeProductId { get; set; }

        [XmlAttribute]
        public Guid ContainerId { get; set; }

        [XmlAttribute]
        public bool Deleted { get; set; }

        /// <summary>
        /// The supplier's product, as the invoices name it.
        /// </summary>
        [XmlIgnore]
        public Product SupplierProduct
        {
            get { return EntityManager.INSTANCE.Get<Product>(SupplierProductId); }
        }

        /// <summary>
        /// The back office's own product with its containers and unit.
        /// </summary>
        [XmlIgnore]
        public Product NativeProduct
        {
            get { return EntityManager.INSTANCE.Get<Product>(NativeProductId); }
        }
    }

    public class SupplierPriceList : PersistedEntity
    {
        [XmlAttribute]
        public Guid SupplierId { get; set; }

        [XmlAttribute(DataType = "date")]
        public DateTime DateFrom { get; set; }

        [XmlAttribute(DataType = "date")]
        public DateTime DateTo { get; set; }

        public List<SupplierPriceListItem> Items { get; set; } = new List<SupplierPriceListItem>();

        public bool ContainsDate(DateTime date)
        {
            return DateFrom <= date.Date && date.Date <= DateTo;
        }

        public IEnumerable<SupplierPriceListItem> AllNotDeletedItems()
        {
            return Items.Where(i => !i.Deleted);
        }
    }

    public enum DocumentType
    {
        INCOMING_INVOICE
    }

    public enum DocumentStatus
    {
        VALID,
        DELETED
    }

    public class InvoiceRecord
    {
        public InvoiceRecord()
        {
        }

        public InvoiceRecord(int num, User supplier, BindingList<InvoiceRecord> records)
        {
            Num = num;
        }

        [XmlAttribute]
        public int Num { get; set; }

        [XmlAttribute]
        public Guid SupplierPriceId { get; set; }

        [XmlAttribute]
        public Guid SupplierProductId { get; set; }

        [XmlAttribute]
        public Guid StoreId { get; set; }

        [XmlAttribute]
        public decimal PackageAmount { get; set; }

        /// <summary>
        /// The line's VAT amount.
        /// </summary>
        [XmlAttribute]
        public decimal Nds { get; set; }

        [XmlAttribute]
        public decimal InPrice { get; set; }

        [XmlIgnore]
        public SupplierPriceList SupplierPrice
        {
            get { return EntityManager.INSTANCE.Get<SupplierPriceList>(SupplierPriceId); }
            set { SupplierPriceId = value?.Id ?? Guid.Empty; }
        }

        [XmlIgnore]
        public Product SupplierProduct
        {
            get { return EntityManager.INSTANCE.Get<Product>(SupplierProductId); }
            set { SupplierProductId = value?.Id ?? Guid.Empty; }
        }

        [XmlIgnore]
        public Store Store
        {
            get { return EntityManager.INSTANCE.Get<Store>(StoreId); }
            set { StoreId = value?.Id ?? Guid.Empty; }
        }
    }

    public class IncomingInvoice : PersistedEntity
    {
        [XmlAttribute]
        public DateTime Date { get; set; }

        [XmlAttribute]
        public DocumentStatus Status { get; set; }

        [XmlAttribute]
        public string DocumentNumber { get; set; }

        [XmlAttribute]
        public string IncomingDocumentNumber { get; set; }

        [XmlAttribute]
        public DateTime IncomingDate { get; set; }

        [XmlAttribute]
        public Guid SupplierId { get; set; }

        [XmlAttribute]
        public Guid StoreId { get; set; }

        public string Comment { get; set; }

        public List<InvoiceRecord> Records { get; set; } = new List<InvoiceRecord>();

        /// <summary>
        /// The records' prices times their amounts.
        /// </summary>
        public decimal Sum
        {
            get { return Records.Sum(r => r.InPrice * r.PackageAmount); }
        }

        public decimal NdsSum
        {
            get { return Records.Sum(r => r.Nds); }
        }
    }

    public class InvoiceBuilder
    {
        public InvoiceBuilder(DocumentType type)
        {
        }

        public IncomingInvoice CreateInvoice(Guid id, DateTime date, DocumentStatus status, string documentNumber, User supplier,
            DateTime? dueDate, User employeeConfirmed, User employeeProxied, User responsibleEmployee, Store store, BindingList<InvoiceRecord> records)
        {
            return new IncomingInvoice
            {
                Id = id,
                Date = date,
                Status = status,
                DocumentNumber = documentNumber,
                SupplierId = supplier?.Id ?? Guid.Empty,
                StoreId = store?.Id ?? Guid.Empty,
                Records = records.ToList()
            };
        }
    }
}
