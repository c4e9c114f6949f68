/*
 * Imports Monolit ware groups and wares into Braratro products. SyncronizeProductData runs three
 * SQL queries into an ImportedData dataset. UpdateGroups then rebuilds the group tree under the
 * chosen root groups and returns the mapping from Monolit TreeId to group. UpdateProducts uses
 * that mapping to select wares, keeps only the latest change of each ware, and sends the created,
 * changed and deleted products in one import. The static logWrapper and monolitGroups are set at
 * the start of each sync and then read by the other methods, so those methods depend on
 * SyncronizeProductData running first.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.Framework.Data;

namespace Brarovo.Integration.Monolit
{
	/// <summary>
	/// Импорт всей информации о товарах.
	/// </summary>
	internal static class WareSync
	{
		static LogWrapper logWrapper;
		static HashSet<string> monolitGroups;
		/// <summary>
		/// This is the earliest value SQL Server's datetime accepts. With no last update time, the
		/// change log is read from the start.
		/// </summary>
		static readonly DateTime MinimalSqlServerTime = new DateTime(1753, 1, 1);

		/// <summary>
		/// The two rows are parallel, so an entry at a given index in the first row pairs with the
		/// entry at the same index in the second.
		/// </summary>
		static readonly string[][] systemUnitsName =
		{
			new[] { "литр", "штука", "килограмм", "порция" },
			new[] { "l", "ea", "kg", "dish" }
		};

		private const string groupSqlQuery = @"SELECT * FROM Tree WHERE Tree_Object='WareTree' AND TreeClassId='WareTree'";

		/// <summary>
		/// DISTINCT returns each unit once, even when many wares use it as their base or despatch
		/// unit.
		/// </summary>
		private const string unitSqlQuery = @"SELECT DISTINCT U.UnitId, U.UnitName#Rus FROM Unit U INNER JOIN Ware W ON U.UnitId = W.BaseUnitId OR U.UnitId = W.DefaultDespatchUnitId";

		private const string productSqlQuery = @"SELECT W.BaseUnitId, W.Description, W.DefaultDespatchUnitId, W.ShortName, W.Type, CL.ElementId As WareId, W.WareName#Rus, W.WareName#Eng, T.TreeId, CL.OpCode , CL.OperationTime FROM ClassUpdateLog CL LEFT OUTER JOIN Ware W ON CL.Tree_Object='WareTree' AND CL.TreeClassId='WareTree' AND CL.ElementId=W.WareId LEFT JOIN (TreeElement E join Tree T on T.TreeIntId=E.TreeIntId) ON T.Tree_Object='WareTree' AND T.TreeClassId='WareTree' AND E.ElementId=W.WareId LEFT JOIN Unit BU ON W.BaseUnitId=BU.UnitId LEFT JOIN Unit PU ON PU.UnitId = W.DefaultDespatchUnitId WHERE CL.Tree_Object='WareTree' AND CL.TreeClassId='WareTree' AND CL.ElementId IS NOT NULL AND CL.OperationTime > @opTime AND (W.Type='Ware' OR W.Type='Material' OR (W.Type IS NULL AND OpCode = 3)) ORDER BY CL.ElementId, CL.OperationTime";

		/// <summary>
		/// Синхронизирует товары с выгрузками Монолита
		/// </summary>
		/// <param name="monolitConnection">Подключение к Монолиту.</param>
		/// <param name="lastUpdateTime">Время последнего обновления.</param>
		/// <param name="monolitGroups">Группы товаров Монолита</param>
		/// <param name="logWrp">Лог</param>
		internal static void SyncronizeProductData(SqlConnection monolitConnection, DateTime? lastUpdateTime, IEnumerable<string> monolitGroups, LogWrapper logWrp)
		{
			logWrapper = logWrp;
			WareSync.monolitGroups = monolitGroups.ToHashSet();
			// One command object serves all three queries. The @opTime parameter is added only
			// before the third query, which is the only one that uses it.
			var selectWareTreeCmd = new SqlCommand
										{
											Connection = monolitConnection,
											CommandTimeout = 1800,
											CommandText = groupSqlQuery
										};

			var treeadapter = new SqlDataAdapter(selectWareTreeCmd);
			var importedData = new ImportedData();
			treeadapter.Fill(importedData.Tree);

			selectWareTreeCmd.CommandText = unitSqlQuery;
			var unitAdapter = new SqlDataAdapter(selectWareTreeCmd);
			unitAdapter.Fill(importedData.Unit);

			selectWareTreeCmd.CommandText = productSqlQuery;
			selectWareTreeCmd.Parameters.AddWithValue("@opTime", lastUpdateTime ?? MinimalSqlServerTime);
			var productAdapter = new SqlDataAdapter(selectWareTreeCmd);
			productAdapter.Fill(importedData.Ware);

			// Groups are imported first because the mapping they return, which includes mappings
			// created in this run, decides which wares UpdateProducts handles.
			UpdateGroups(importedData, out var groupMapping);
			UpdateProducts(importedData, groupMapping);
		}

		/// <summary>
		/// Reuses the mapped native id of the group, or else makes a new id and mapping. It queues
		/// the group under parentGroup and then recurses into every row whose OwnerId is this
		/// TreeId. Each call scans all tree rows.
		/// </summary>
		private static void CreateGroupTree(ImportedData.TreeRow parentRow, ProductGroup parentGroup, ImportedData data, SimpleEntityImporter importer, IDictionary<string, MappingElement> sortedMapping)
		{
			Guid id;
			if (sortedMapping.ContainsKey(parentRow.TreeId))
			{
				id = sortedMapping[parentRow.TreeId].NativeElementId;
			}
			else
			{
				id = Guid.NewGuid();
				var newMap = new MappingElement(Guid.NewGuid(), MonolitPlugin.TRANSFER_TYPE, typeof(ProductGroup).Name, id, parentRow.TreeId);
				importer.NewMappingElements.Add(newMap);
				// The mapping is also added to the shared dictionary, so child calls and
				// UpdateProducts find the new group at once.
				sortedMapping.Add(parentRow.TreeId, newMap);
			}

			var group = new ProductGroup(id,
									new LocalizableValue(parentRow.Is_TreeName_RusNull() ? "" : parentRow._TreeName_Rus),
									"",
									parentRow.TreeId,
									parentGroup,
									"",
									ProductGroupType.NORMAL);
			importer.EntitiesToImport.Add(new ByValue<PersistedEntity>(group));

			foreach (ImportedData.TreeRow childRow in data.Tree.Rows)
			{
				if (!childRow.IsOwnerIdNull() && childRow.OwnerId == parentRow.TreeId)
				{
					CreateGroupTree(childRow, group, data, importer, sortedMapping);
				}
			}
		}

		private static void UpdateGroups(ImportedData data, out SortedDictionary<string, MappingElement> sortedMapping)
		{
			List<MappingElement> groupMapping = TransferServiceClientFactory.ImportService.GetMappingElementsAll(MonolitPlugin.TRANSFER_TYPE, typeof(ProductGroup).Name).CallSync();
			sortedMapping = new SortedDictionary<string, MappingElement>();
			foreach (var group in groupMapping)
			{
				sortedMapping[group.ExternalElementId] = group;
			}

			var groupImporter = new SimpleEntityImporter(MonolitPlugin.TRANSFER_TYPE, MonolitPlugin.TRANSFER_NAME, false, typeof(ProductGroup).Name);

			foreach (ImportedData.TreeRow parentRow in data.Tree.Rows)
			{
				if (monolitGroups.Contains(parentRow.TreeId))
				{
					// Roots are passed a null parent, and their subtrees are imported as well.
					CreateGroupTree(parentRow, null, data, groupImporter, sortedMapping);
				}
			}

			TransferServiceClientFactory.ImportService.ImportEntities(groupImporter, false).CallSync();
		}

		private static void UpdateProducts(ImportedData data, IDictionary<string, MappingElement> groupMapping)
		{
			uint newProductsCount = 0;
			uint updatedProductsCount = 0;
			uint deleteProducts = 0;
			uint passedProducts = 0;

			//каждый элемент коллекции соответствует элементу другой системы (в нашем случае Монолита)
			List<MappingElement> productMappings = TransferServiceClientFactory.ImportService.GetMappingElementsAll(MonolitPlugin.TRANSFER_TYPE, typeof(Product).Name).CallSync();
			// This is keyed by the Monolit WareId, so each change row can be matched to its
			// Braratro product.
			var productMapping = new SortedDictionary<string, MappingElement>();
			foreach (var product in productMappings)
			{
				productMapping[product.ExternalElementId] = product;
			}

			var oldBraratroProducts = EntityManager.INSTANCE.GetAll<Product>();
			var mainUnit = EntityManager.INSTANCE.GetAll<MeasureUnit>().FirstOrDefault(mu => mu.MainUnit);

			var productImporter = new SimpleEntityImporter(MonolitPlugin.TRANSFER_TYPE, MonolitPlugin.TRANSFER_NAME, true, typeof(Product).Name);

			for (var row = 0; row < data.Ware.Rows.Count; row++)
			{
				var currentRow = (ImportedData.WareRow)data.Ware.Rows[row];

				// данные в выгрузке отсортированы по OperationTime, мы хотим обработать последние (а предыдущие пропустить) 
				if (row < data.Ware.Rows.Count - 1 && ((ImportedData.WareRow)data.Ware.Rows[row + 1]).WareId == currentRow.WareId)
				{
					continue;
				}

				// A ware in a group is handled only if that group was imported. A ware with no
				// group, such as one whose Ware row is gone, is handled only if it is already
				// mapped.
				if ((!currentRow.IsTreeIdNull() && !groupMapping.ContainsKey(currentRow.TreeId)) ||
					(currentRow.IsTreeIdNull() && !productMapping.ContainsKey(currentRow.WareId)))
				{
					passedProducts++;
					continue;
				}

				ProductType productType;
				// Delete rows carry no Ware data, so their null Type is let through to the delete
				// branch.
				if (currentRow.OpCode != (int)MonolitPlugin.OpCode.Delete && (currentRow.IsTypeNull() || (currentRow.Type != "Ware" && currentRow.Type != "Material")))
				{
					passedProducts++;
					continue;
				}
				else
				{
					// Any row that gets this far becomes an OUTER product.
					productType = ProductType.OUTER;
				}

				Guid? productId = null;

				if (productMapping.ContainsKey(currentRow.WareId))
				{
					productId = productMapping[currentRow.WareId].NativeElementId;
				}

				if (currentRow.OpCode == (int)MonolitPlugin.OpCode.Delete) //удаление
				{
					// Deletion only flags an existing mapped product and keeps its mapping. An
					// unmapped ware has nothing to delete, so it is counted as passed.
					if (productId != null)
					{
						var deletedProduct = oldBraratroProducts.FirstOrDefault(p => p.Id == productId);
						if (deletedProduct != null && !deletedProduct.Deleted)
						{
							deletedProduct.Deleted = true;
							productImporter.EntitiesToImport.Add(new ByValue<PersistedEntity>(deletedProduct));
							deleteProducts++;
						}
					}
					else
					{
						passedProducts++;
					}

					continue;
				}

				Product oldProduct;
				if (productId == null)
				{
					// A non-OUTER product already holding this code blocks the ware, which is
					// skipped without being counted. Otherwise an OUTER product with the same Num
					// is adopted, keeping its id.
					if (!TryGetOldProduct(oldBraratroProducts, currentRow.WareId, out oldProduct))
						continue;

					productId = oldProduct != null ? oldProduct.Id : Guid.NewGuid();
					productImporter.NewMappingElements.Add(new MappingElement(Guid.NewGuid(), MonolitPlugin.TRANSFER_TYPE, typeof(Product).Name, productId.Value, currentRow.WareId)); //создаем соответсвие
					// This counts new mappings, including those that adopt an existing product.
					newProductsCount++;
				}
				else
				{
					oldProduct = oldBraratroProducts.FirstOrDefault(p => p.Id == productId);
				}

				// Working on a copy leaves oldProduct intact for the XML comparison below.
				var product = oldProduct != null ? (Product)oldProduct.CreateCopy() : new Product { Id = productId.Value };
				
				product.Name = new LocalizableValue(currentRow.Is_WareName_RusNull() ? "" : currentRow._WareName_Rus);
				product.Description = currentRow.IsDescriptionNull() ? "" : currentRow.Description;
				product.Num = currentRow.WareId;
				product.Code = "";
				product.FullName = currentRow.Is_WareName_RusNull() ? "" : currentRow._WareName_Rus;
				product.MainUnit = mainUnit;
				product.NameEnglish = currentRow.Is_WareName_EngNull() ? "" : currentRow._WareName_Eng;
				product.FullNameEnglish = currentRow.Is_WareName_EngNull() ? "" : currentRow._WareName_Eng;
				product.Type = productType;
				product.UnitWeight = Decimal.One;
				if (!currentRow.IsDefaultDespatchUnitIdNull())
				{
					product.Containers.Clear();

					// The container is rebuilt, but it reuses the old container's id when the name
					// matches, so the container id stays the same across syncs.
					var oldContainer = oldProduct != null && oldProduct.Containers != null ? oldProduct.Containers.FirstOrDefault(c => c.Name == currentRow.DefaultDespatchUnitId) : null;

					product.Containers.Add(new Container(oldContainer != null ? oldContainer.Id : Guid.NewGuid(), currentRow.DefaultDespatchUnitId, Decimal.One, Decimal.Zero, Decimal.Zero));
				}
				
				// Products whose serialized form has not changed are not sent and are not counted.
				if (oldProduct != null && Serializer.GetXmlText(oldProduct) == Serializer.GetXmlText(product))
					continue;
				
				productImporter.EntitiesToImport.Add(new ByValue<PersistedEntity>(product));
				// An adopted product that changed counts as both new and updated.
				if (oldProduct != null)
					updatedProductsCount++;
			}

			// Nothing is saved until this single call, which also persists the mappings queued
			// above.
			TransferServiceClientFactory.ImportService.ImportEntities(productImporter, false).CallSync();

			logWrapper.Log.InfoFormat("Wares successfully exported: new=" + newProductsCount + ", updated=" + updatedProductsCount + ", deleted=" + deleteProducts +
						", passed=" + passedProducts);
		}

		private static bool TryGetOldProduct(IEnumerable<Product> oldProducts, string wareId, out Product product)
		{
			// Products are matched by Num, which UpdateProducts fills with the Monolit WareId.
			var productsWithSameCode = oldProducts.Where(p => p.Num == wareId).ToList();
			var outerProduct = productsWithSameCode.FirstOrDefault(p => p.Type != ProductType.OUTER);

			product = null;

			if (outerProduct != null)
			{
				logWrapper.Log.ErrorFormat(
					"Braratro has the \"{0}\" product with the same {1} code. Change this code in Monolit system and try again.",
					outerProduct.Name, wareId);
				return false;
			}

			// This returns true with a null product when no product has the code, and the caller
			// then creates a new id.
			product = productsWithSameCode.FirstOrDefault(p => p.Type == ProductType.OUTER);
			return true;
		}
	}
}
