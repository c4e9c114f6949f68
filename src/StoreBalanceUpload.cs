/*
 * Writes each store's product balances for one department and date into its own copy of an Excel
 * template and returns the paths of those copies. UploadStoreBalance first maps each product's
 * native id to its Monolit code. For each store it reads the balance, keeps only mapped products
 * and keys them by code. PrepareUploadFile then copies the template to a file name built from the
 * store and date, and WriteInfoToFile fills that copy through Excel interop.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.Framework.Data;
using Brarovo.Integration.Monolit.Properties;
using Brarovo.Common;

namespace Brarovo.Integration.Monolit
{
	internal static class StoreBalanceUpload
	{
		private static readonly string UploadDirectoryName = "MonolitUploadData";
		/// <summary>
		/// With 8, the scan of a sheet stops at the 9th consecutive row whose first cell is empty.
		/// </summary>
		private const int MaxEmptyCellsPassed = 8;

		/// <summary>
		/// Выгружает остатки на складах.
		/// </summary>
		/// <returns>Список путей, по которым выгружены остатки по складам.</returns>
		public static List<string> UploadStoreBalance(Guid departmentId, DateTime date, string tempalteFilePath)
		{
			var uploadDataResult = new List<string>();

			var department = EntityManager.INSTANCE.Get<Department>(departmentId);
			var stores = ServiceClientFactory.CorporationService.GetStores(department).CallSync();

			List<MappingElement> productMapping = TransferServiceClientFactory.ImportService.GetMappingElementsAll(MonolitPlugin.TRANSFER_TYPE, typeof(Product).Name).CallSync();
			var sortedMapping = new SortedDictionary<Guid, MappingElement>();
			foreach (var productMap in productMapping)
			{
				// The key is the product's native id, so the balance lookup below can turn a
				// product into its Monolit code.
				sortedMapping[productMap.NativeElementId] = productMap;
			}

			foreach (var store in stores)
			{
				var productAmounts = new SortedDictionary<string, decimal>();
				foreach (var productSum in ServiceClientFactory.StoreService.GetStoreBalance(date, store).CallSync().Sums)
				{
					// Products with no Monolit mapping have no code to match in the template, so
					// they are left out.
					if (sortedMapping.ContainsKey(productSum.Key.Id))
					{
						productAmounts[sortedMapping[productSum.Key.Id].ExternalElementId] = productSum.Value;
					}
				}

				string fileToSave = PrepareUploadFile(tempalteFilePath, store, date);
				WriteInfoToFile(store, fileToSave, productAmounts);

				uploadDataResult.Add(fileToSave);
			}

			return uploadDataResult;
		}

		private static string PrepareUploadFile(string tempalteFilePath, Store store, DateTime date)
		{
			// date.ToString() follows the thread culture, and the replacements below turn
			// separators and characters that Windows forbids in file names into "_".
			var filename = store.Name + "_" + date.ToString();

			var sb = new StringBuilder(filename);
			sb.Replace(".", "_");
			sb.Replace(",", "_");
			sb.Replace(" ", "_");
			sb.Replace(":", "_");
			sb.Replace("\\", "_");
			sb.Replace("/", "_");
			sb.Replace("*", "_");
			sb.Replace("?", "_");
			sb.Replace("<", "_");
			sb.Replace(">", "_");
			sb.Replace("|", "_");
			sb.Replace("\"", "_");

			var path = Directory.GetCurrentDirectory();
			if (path[path.Length - 1] != '\\')
			{
				path += "\\";
			}
			path += UploadDirectoryName;
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			filename = path + "\\" + sb + ".xls";
			// Overwrite is on, so a second run for the same store and date replaces the earlier
			// file.
			File.Copy(tempalteFilePath, filename, true);
			return filename;
		}

		private static void WriteInfoToFile(Store store, string filename, SortedDictionary<string, decimal> productAmounts)
		{
			var app = new Excel.Application();
			try
			{
				app.Visible = false;
				var workBooks = app.Workbooks;
				// This is set before the workbook is opened, so it also governs value.ToString()
				// on the key cells.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				workBooks.Open(filename);
				// The Application instance is new, so the workbook just opened is at index 1.
				var workbook = workBooks[1];

				for (var iSheet = 1; iSheet <= workbook.Sheets.Count; iSheet++)
				{
					var sheet = (Excel.Worksheet)workbook.Sheets[iSheet];
					uint emptyCellCount = 0;
					for (var iRow = 1; iRow <= sheet.Rows.Count; iRow++)
					{
						// Column 1 is matched against the product codes, and the amount of a
						// matching row goes into column 5 of the same row.
						var value = sheet.Range[sheet.Cells[iRow, 1], sheet.Cells[iRow, 1]].Value2;
						if (value == null)
						{
							emptyCellCount++;
						}
						else
						{
							if (productAmounts.ContainsKey(value.ToString()))
							{
								sheet.Range[sheet.Cells[iRow, 5], sheet.Cells[iRow, 5]].Value2 = productAmounts[value.ToString()];
							}
							// A filled cell resets the counter, so only a run of empty rows ends a
							// sheet.
							emptyCellCount = 0;
						}
						if (emptyCellCount > MaxEmptyCellsPassed)
						{
							break;
						}
					}
				}
				workbook.Save();
			}
			finally
			{
				// This runs in finally, so Excel is shut down even when opening or writing fails.
				app.Quit();
			}
		}
	}
}
