// Stand-in of the back-office host's data layer and services, written for this project: an
// in-memory back office loaded from one XML data file (named by the host's config under
// BackOfficeDataFile) and written back after every change, as a server keeps its database.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.Framework.Windows.Common.Services;

namespace Brarovo.Framework.Data
{
    public abstract class PersistedEntity
    {
        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public bool Deleted { get; set; }

        /// <summary>
        /// A deep copy: changing the copy or its containers leaves the original as it is.
        /// </summary>
        public PersistedEntity CreateCopy()
        {
            return (PersistedEntity)Serializer.FromXmlText(Serializer.GetXmlText(this), GetType());
        }
    }

    public class ByValue<T>
    {
        public ByValue(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// Ties an entity of the back office to the id of the same element in another system.
    /// </summary>
    public class MappingElement
    {
        public MappingElement()
        {
        }

        public MappingElement(Guid id, string transferType, string entityType, Guid nativeId, string externalId)
        {
            Id = id;
            TransferType = transferType;
            EntityType = entityType;
            NativeElementId = nativeId;
            ExternalElementId = externalId;
        }

        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string TransferType { get; set; }

        [XmlAttribute]
        public string EntityType { get; set; }

        [XmlAttribute]
        public Guid NativeElementId { get; set; }

        [XmlAttribute]
        public string ExternalElementId { get; set; }
    }

    public class SimpleEntityImporter
    {
        public SimpleEntityImporter(string transferType, string name, bool ownEntities, string entityType)
        {
        }

        public List<ByValue<PersistedEntity>> EntitiesToImport { get; } = new List<ByValue<PersistedEntity>>();

        public List<MappingElement> NewMappingElements { get; } = new List<MappingElement>();
    }

    /// <summary>
    /// The content of the back-office data file.
    /// </summary>
    [XmlRoot("BackOffice")]
    public class BackOfficeData
    {
        [XmlAttribute]
        public BackVisualizationMode Edition { get; set; }

        public CompanySetup Company { get; set; } = new CompanySetup();

        public ServerInstance Server { get; set; }

        [XmlArrayItem(typeof(MeasureUnit)), XmlArrayItem(typeof(Department)), XmlArrayItem(typeof(Store)), XmlArrayItem(typeof(User)),
         XmlArrayItem(typeof(ProductGroup)), XmlArrayItem(typeof(Product)), XmlArrayItem(typeof(SupplierPriceList)), XmlArrayItem(typeof(IncomingInvoice))]
        public List<PersistedEntity> Entities { get; set; } = new List<PersistedEntity>();

        public List<MappingElement> Mappings { get; set; } = new List<MappingElement>();
    }

    public class EntityManager
    {
        public static readonly EntityManager INSTANCE = new EntityManager();

        private static readonly XmlSerializer DataSerializer = new XmlSerializer(typeof(BackOfficeData));
        private readonly object sync = new object();
        private BackOfficeData data;
        private FileInfo dataStamp;

        private static string DataFile
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["BackOfficeDataFile"] ?? "BackOffice.xml");
            }
        }

        /// <summary>
        /// The back office, read from the data file on first use and again when the file was changed
        /// by someone else.
        /// </summary>
        public BackOfficeData Data
        {
            get
            {
                lock (sync)
                {
                    var file = new FileInfo(DataFile);
                    if (data == null || dataStamp.FullName != file.FullName || dataStamp.LastWriteTimeUtc != file.LastWriteTimeUtc || dataStamp.Length != file.Length)
                    {
                        using (var stream = file.OpenRead())
                        {
                            data = (BackOfficeData)DataSerializer.Deserialize(stream);
                        }
                        dataStamp = file;
                    }
                    return data;
                }
            }
        }

        /// <summary>
        /// Applies a change to the back office and writes it into the data file.
        /// </summary>
        internal void Change(Action<BackOfficeData> change)
        {
            lock (sync)
            {
                change(Data);
                var file = new FileInfo(DataFile);
                using (var stream = file.Create())
                {
                    DataSerializer.Serialize(stream, data);
                }
                file.Refresh();
                dataStamp = file;
            }
        }

        /// <summary>
        /// Every entity of the type, deleted ones included.
        /// </summary>
        public ReadOnlyCollection<T> GetAll<T>() where T : PersistedEntity
        {
            return Data.Entities.OfType<T>().ToList().AsReadOnly();
        }

        public ReadOnlyCollection<T> GetAllNotDeleted<T>() where T : PersistedEntity
        {
            return Data.Entities.OfType<T>().Where(e => !e.Deleted).ToList().AsReadOnly();
        }

        public T Get<T>(Guid id) where T : PersistedEntity
        {
            return Data.Entities.OfType<T>().FirstOrDefault(e => e.Id == id);
        }
    }

    /// <summary>
    /// A service request, answered when it is called.
    /// </summary>
    public class ServiceCall<T>
    {
        private readonly Func<T> call;

        public ServiceCall(Func<T> call)
        {
            this.call = call;
        }

        public T CallSync()
        {
            return call();
        }
    }

    public static class TransferServiceClientFactory
    {
        public static ImportService ImportService { get; } = new ImportService();
    }

    public class ImportService
    {
        public ServiceCall<List<MappingElement>> GetMappingElementsAll(string transferType, string entityType)
        {
            return new ServiceCall<List<MappingElement>>(() =>
                EntityManager.INSTANCE.Data.Mappings.Where(m => m.TransferType == transferType && m.EntityType == entityType).ToList());
        }

        /// <summary>
        /// Stores the importer's new mappings, and adds each entity or replaces the stored one with
        /// its id.
        /// </summary>
        public ServiceCall<int> ImportEntities(SimpleEntityImporter importer, bool runInBackground)
        {
            return new ServiceCall<int>(() =>
            {
                EntityManager.INSTANCE.Change(data =>
                {
                    data.Mappings.AddRange(importer.NewMappingElements);
                    foreach (var entity in importer.EntitiesToImport.Select(e => e.Value))
                    {
                        var index = data.Entities.FindIndex(e => e.Id == entity.Id);
                        if (index < 0)
                        {
                            data.Entities.Add(entity);
                        }
                        else
                        {
                            data.Entities[index] = entity;
                        }
                    }
                });
                return importer.EntitiesToImport.Count;
            });
        }

        /// <summary>
        /// A VALID invoice replaces the stored invoices with its incoming number, or is added; a
        /// DELETED one removes them, and fails when there are none. Nothing is stored when one fails.
        /// </summary>
        public ServiceCall<int> CreateOrDeleteDocumentsByIncomingNumber(List<IncomingInvoice> invoices)
        {
            return new ServiceCall<int>(() =>
            {
                EntityManager.INSTANCE.Change(data =>
                {
                    var entities = new List<PersistedEntity>(data.Entities);
                    foreach (var invoice in invoices)
                    {
                        var removed = entities.RemoveAll(e => e is IncomingInvoice stored && stored.IncomingDocumentNumber == invoice.IncomingDocumentNumber);
                        if (invoice.Status == DocumentStatus.VALID)
                        {
                            entities.Add(invoice);
                        }
                        else if (removed == 0)
                        {
                            throw new InvalidOperationException("No incoming invoice with the number " + invoice.IncomingDocumentNumber + " to delete.");
                        }
                    }
                    data.Entities = entities;
                });
                return invoices.Count;
            });
        }
    }

    public static class ServiceClientFactory
    {
        public static CorporationService CorporationService { get; } = new CorporationService();

        public static StoreService StoreService { get; } = new StoreService();

        public static SupplierPriceListService SupplierPriceListService { get; } = new SupplierPriceListService();
    }

    public class CorporationService
    {
        public ServiceCall<List<Store>> GetStores(Department department)
        {
            return new ServiceCall<List<Store>>(department.GetDepartmentStoresByHierarchy);
        }
    }

    public class StoreBalance
    {
        /// <summary>
        /// The amount of each product.
        /// </summary>
        public Dictionary<Product, decimal> Sums { get; } = new Dictionary<Product, decimal>();
    }

    public class StoreService
    {
        /// <summary>
        /// The amounts that the valid incoming invoices of the store dated up to the date brought in,
        /// by product.
        /// </summary>
        public ServiceCall<StoreBalance> GetStoreBalance(DateTime date, Store store)
        {
            return new ServiceCall<StoreBalance>(() =>
            {
                var balance = new StoreBalance();
                var records = EntityManager.INSTANCE.GetAll<IncomingInvoice>()
                    .Where(i => i.Status == DocumentStatus.VALID && i.StoreId == store.Id && i.Date <= date)
                    .SelectMany(i => i.Records);
                foreach (var record in records.GroupBy(r => r.SupplierProductId))
                {
                    balance.Sums[EntityManager.INSTANCE.Get<Product>(record.Key)] = record.Sum(r => r.PackageAmount);
                }
                return balance;
            });
        }
    }

    public class SupplierPriceListService
    {
        public ServiceCall<List<SupplierPriceList>> GetBySuppliersAndDate(List<Guid> suppliers, DateTime date)
        {
            return new ServiceCall<List<SupplierPriceList>>(() => EntityManager.INSTANCE.GetAllNotDeleted<SupplierPriceList>()
                .Where(p => suppliers.Contains(p.SupplierId) && p.ContainsDate(date)).ToList());
        }
    }
}
