using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Sydadex.Base.Objects.Varie;
using Sydadex.DB.SqlServer;
using Xunit;

namespace Sydadex.Base.Collections.Tests
{
	/// <summary>One test a job of JOBS.md, then the rules they rest on, against the stand-in's seed (StandInFixture).</summary>
	public class CollectionsTests : IClassFixture<StandInFixture>
	{
		private readonly SqlServerRepository.DBParams _DBParams;

		public CollectionsTests(StandInFixture Fixture)
		{
			_DBParams = Fixture.DBParams;
		}

		private static long[] GetIDs(DataTable Table)
		{
			return Table.Rows.Cast<DataRow>().Select(row => (long)row["ID"]).ToArray();
		}

		[Fact]
		public void ConstructorOpensTheConnectionAndDisposeClosesIt()
		{
			// The constructor alone must leave the connection Open, and Dispose must leave it
			// Closed.
			Articoli articoli = new Articoli(_DBParams);
			Assert.Equal(ConnectionState.Open, articoli.State);
			articoli.Dispose();
			Assert.Equal(ConnectionState.Closed, articoli.State);
		}

		[Fact]
		public async Task ItemListTakesFieldsFilterSortPrimaryKeyAndTableName()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// Codice LIKE 'V%' matches V01 (ID 1) and V02 (ID 3). Codice DESC then puts 3
				// first. The last argument names the table "Lista", and the primary key comes out
				// as ID.
				DataTable dtList = articoli.ItemList(new[] { "ID", "Codice" }, "Codice LIKE 'V%'", "Codice DESC", null, "Lista");
				Assert.Equal(new long[] { 3, 1 }, GetIDs(dtList));
				Assert.Equal(2, dtList.Columns.Count);
				Assert.Equal("Lista", dtList.TableName);
				Assert.Equal("ID", Assert.Single(dtList.PrimaryKey).ColumnName);

				// ID > 3 gives 4 and 5, sorted descending as 5, 4. The fourth argument { "Codice"
				// } becomes the primary key here. With no name given, the table is named
				// "Articoli".
				dtList = await articoli.ItemListAsync(null, new SqlText("ID > 3"), new SqlText("ID DESC"), new[] { "Codice" });
				Assert.Equal(new long[] { 5, 4 }, GetIDs(dtList));
				Assert.Equal("Articoli", dtList.TableName);
				Assert.Equal("Codice", Assert.Single(dtList.PrimaryKey).ColumnName);

				// The string overloads and the SqlText overloads are both exercised. D% gives IDs
				// 2 and 4, and ID < 3 in descending order gives 2, 1.
				Assert.Equal(new long[] { 2, 4 }, GetIDs(articoli.ItemList(null, new SqlText("Codice LIKE 'D%'"), new SqlText("ID"))));
				Assert.Equal(new long[] { 2, 1 }, GetIDs(await articoli.ItemListAsync(null, "ID < 3", "ID DESC")));
			}
		}

		[Fact]
		public async Task CustomFieldsAndJoinsReachEveryQuery()
		{
			using (Articoli articoli = Articoli.WithFamiglia(_DBParams))
			{
				Assert.Equal(new[] { "Codice", "Famiglie.NomeFamiglia AS NomeFamiglia" }, articoli.FieldsResolved(new[] { "Codice", "NomeFamiglia" }));

				// 'Viti' comes from the joined Famiglie table, so only the V articles 1 and 3
				// match. That shows the custom field reaching the list, Count, GetItemsID,
				// GetPageIDs and Item.
				DataTable dtList = articoli.ItemList(Filter: "NomeFamiglia = 'Viti'", Sort: "ID");
				Assert.Equal(new long[] { 1, 3 }, GetIDs(dtList));
				Assert.Equal("Viti", dtList.Rows[0]["NomeFamiglia"]);
				Assert.Equal(2, articoli.Count("NomeFamiglia = 'Dadi'"));
				Assert.Equal(new long[] { 2, 4 }, articoli.GetItemsID("NomeFamiglia = 'Dadi'").OrderBy(lngID => lngID));
				// Page 2 with one row per page gives the second Viti match, ID 3.
				Assert.Equal(new long[] { 3 }, articoli.GetPageIDs(2, 1, "NomeFamiglia = 'Viti'"));
				Assert.Equal("Dadi", articoli.Item(4).NomeFamiglia);

				List<object> listRows = await articoli.RowsAsync(new[] { "Codice", "NomeFamiglia" }, new SqlText("NomeFamiglia = 'Viti'"), new SqlText("Codice DESC"));
				// Each row comes back as an object that can be read as an IDictionary<string,
				// object> keyed by field name.
				Assert.Equal(new object[] { "V02", "V01" }, listRows.Select(row => ((IDictionary<string, object>)row)["Codice"]));
			}
		}

		[Fact]
		public void ItemListSchemaHasTheColumnsAndNoRows()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				DataTable dtSchema = articoli.ItemListSchema();
				// The column order follows the Articoli declaration in the seed, and ID is typed
				// long because it is BIGINT.
				Assert.Equal(new[] { "ID", "Codice", "Descrizione", "Famiglia", "TimeStampCol" }, dtSchema.Columns.Cast<DataColumn>().Select(col => col.ColumnName));
				Assert.Equal(typeof(long), dtSchema.Columns["ID"].DataType);
				Assert.Empty(dtSchema.Rows);
				Assert.Equal("Articoli", dtSchema.TableName);
			}
		}

		[Fact]
		public void HTItemListMapsKeyToValue()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// The first two arguments are the key and value columns. ID < 3 keeps only V01 and
				// D01.
				Hashtable htList = articoli.HTItemList("Codice", "Descrizione", "ID < 3");
				Assert.Equal(2, htList.Count);
				Assert.Equal("Vite M4", htList["V01"]);
				Assert.Equal("Dado M6", htList["D01"]);
			}
		}

		[Fact]
		public async Task CountAndPageCount()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// Five rows at 2 per page give 3 pages, and at 5 per page give 1. No match gives 0
				// pages. The two V rows at 1 per page give 2.
				Assert.Equal(5, articoli.Count());
				Assert.Equal(2, await articoli.CountAsync(new SqlText("Codice LIKE 'D%'")));
				Assert.Equal(3, articoli.GetPageCount(2));
				Assert.Equal(1, articoli.GetPageCount(5));
				Assert.Equal(0, articoli.GetPageCount(2, "ID > 99"));
				Assert.Equal(2, await articoli.GetPageCountAsync(1, new SqlText("Codice LIKE 'V%'")));
			}
		}

		[Fact]
		public async Task GetItemsTypedAndChosenFieldsAsRows()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// D% sorted by Codice gives D01 then D02, and D01's stored rowversion is x'02'.
				List<Articolo> listItems = articoli.Items(new SqlText("Codice LIKE 'D%'"), new SqlText("Codice"));
				Assert.Equal(new[] { "D01", "D02" }, listItems.Select(item => item.Codice));
				Assert.Equal(new byte[] { 0x02 }, listItems[0].TimeStampCol);
				// Famiglia 'V' sorted by Descrizione puts "Vite M3" (ID 3) before "Vite M4" (ID
				// 1).
				Assert.Equal(new long[] { 3, 1 }, (await articoli.ItemsAsync(new SqlText("Famiglia = 'V'"), new SqlText("Descrizione"))).Select(item => item.ID));

				List<object> listRows = await articoli.RowsAsync(new[] { "ID", "Codice" }, new SqlText("ID > 3"), new SqlText("ID DESC"));
				// The boxed IDs are long, so the expected values must be 5L and 4L for object
				// equality.
				Assert.Equal(new object[] { 5L, 4L }, listRows.Select(row => ((IDictionary<string, object>)row)["ID"]));
			}
		}

		[Fact]
		public async Task GetItemsIDFilteredSortedAndTopN()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// ID > 1 leaves codes D01 (2), V02 (3), D02 (4) and R01 (5). Sorted by Codice DESC
				// they give 3, 5, 4, 2. A top count of 2 keeps 3 and 5.
				Assert.Equal(new long[] { 3, 5, 4, 2 }, articoli.GetItemsID("ID > 1", "Codice DESC"));
				Assert.Equal(new long[] { 3, 5 }, articoli.GetItemsID(new SqlText("ID > 1"), new SqlText("Codice DESC"), 2));
				// With no filter, sorting by Codice gives D01, D02, R01, V01, V02, which is IDs 2,
				// 4, 5, 1, 3.
				Assert.Equal(new long[] { 2, 4, 5, 1, 3 }, await articoli.GetItemsIDAsync(null, new SqlText("Codice")));
			}
		}

		[Fact]
		public async Task GetPageIDsGivesOnePage()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// Pages of 2 over the Codice order 2, 4, 5, 1, 3 make page 2 hold 5 and 1. ID > 2
				// leaves 3, 4 and 5, so page 1 of size 2 holds 3 and 4.
				Assert.Equal(new long[] { 5, 1 }, articoli.GetPageIDs(2, 2, null, "Codice"));
				Assert.Equal(new long[] { 3, 4 }, await articoli.GetPageIDsAsync(1, 2, new SqlText("ID > 2")));
			}
		}

		[Fact]
		public async Task GetItemByIDIsLogged()
		{
			// Trace.Listeners is process-wide, so the listener is removed in finally to keep other
			// tests' output out of swLog.
			StringWriter swLog = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(swLog);
			Trace.Listeners.Add(listener);
			try
			{
				using (Articoli articoli = new Articoli(_DBParams))
				{
					Articolo articolo = articoli.Item(4);
					Assert.Equal("D02", articolo.Codice);
					Assert.Equal("Dado M5", articolo.Descrizione);
					// No article has ID 99, so the async lookup gives null rather than throwing.
					Assert.Null(await articoli.ItemAsync(99));
				}
				using (Magazzini magazzini = new Magazzini(_DBParams))
					Assert.Equal("Esterno", magazzini.Item("M2").Descrizione);
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			// Flush after removal pushes anything buffered into swLog before it is read.
			listener.Flush();
			Assert.Contains($"GetItem: {typeof(Articolo)} ID = 4", swLog.ToString());
		}

		[Fact]
		public async Task TimeStampsAreReadAndCompared()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// Article 3 was seeded with x'03'. Article 5 has a NULL rowversion, which comes
				// back as null.
				byte[] btTimeStamp = articoli.GetItemTimeStamp(3);
				Assert.Equal(new byte[] { 0x03 }, btTimeStamp);
				Assert.Null(await articoli.GetItemTimeStampAsync(5));

				// CheckTimeStamps is true only when the bytes are equal. Article 4's x'04', an
				// extra trailing byte and null all compare false.
				Assert.True(articoli.CheckTimeStamps(btTimeStamp, new byte[] { 0x03 }));
				Assert.False(articoli.CheckTimeStamps(btTimeStamp, await articoli.GetItemTimeStampAsync(4)));
				Assert.False(articoli.CheckTimeStamps(btTimeStamp, new byte[] { 0x03, 0x00 }));
				Assert.False(articoli.CheckTimeStamps(btTimeStamp, null));
			}
		}

		[Fact]
		public void ItemCodeExistAndCheckUniqueItemCode()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				Assert.True(articoli.ItemCodeExist("V01"));
				Assert.False(articoli.ItemCodeExist("X99"));

				// V01 belongs to ID 1, so it counts as unique only for ID 1. For ID 2, or for -1,
				// it is taken. The unused code X99 is unique for -1.
				Assert.True(articoli.UniqueCode("V01", 1));
				Assert.False(articoli.UniqueCode("V01", 2));
				Assert.False(articoli.UniqueCode("V01", -1));
				Assert.True(articoli.UniqueCode("X99", -1));
			}
			using (Magazzini magazzini = new Magazzini(_DBParams))
			{
				// The same rule holds with a text ID: SEDE belongs to M1.
				Assert.True(magazzini.UniqueCode("SEDE", "M1"));
				Assert.False(magazzini.UniqueCode("SEDE", "M2"));
			}
		}

		[Fact]
		public async Task GetItemIDFromCodeAndCodeFromID()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				Assert.Equal(3, articoli.GetItemID("V02"));
				Assert.Equal(4, await articoli.GetItemIDAsync("D02"));
				// A code that is not found gives -1.
				Assert.Equal(-1, articoli.GetItemID("X99"));
				Assert.Equal("R01", articoli.GetItemCode(5));
				Assert.Equal("V01", await articoli.GetItemCodeAsync(1));
			}
		}

		[Fact]
		public void GetItemCodesFilteredSortedTopNAndDistinct()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				// ID < 5 leaves V01, D01, V02 and D02, and descending gives V02, V01, D02, D01.
				// For family D, sorting by Descrizione puts "Dado M5" (D02) before "Dado M6"
				// (D01).
				Assert.Equal(new[] { "V02", "V01", "D02", "D01" }, articoli.GetItemCodes("ID < 5", "Codice DESC"));
				Assert.Equal(new[] { "D02", "D01" }, articoli.GetItemCodes("Famiglia = 'D'", "Descrizione", new[] { "Descrizione" }));
				Assert.Equal(new[] { "V02", "V01" }, articoli.GetItemCodes(null, "Codice DESC", null, 2));
			}
			using (Articoli famiglie = new Articoli(_DBParams, TableField_Codice: "Famiglia"))
			{
				// With Famiglia as the code, the non-NULL values are V, D, V, D. Distinct and
				// sorted they give D, V, and without Distinct all 4 remain.
				Assert.Equal(new[] { "D", "V" }, famiglie.GetItemCodes("Famiglia IS NOT NULL", "Famiglia", Distinct: true));
				Assert.Equal(4, famiglie.GetItemCodes("Famiglia IS NOT NULL").Count);
			}
		}

		[Fact]
		public async Task GetItemsIDCodeDescr()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				List<ItemIDCodeDescr<long, string>> listItems = articoli.GetItemsIDCodeDescr("ID < 3", "ID");
				// ID < 3 sorted by ID gives articles 1 and 2 with their code and description.
				Assert.Equal(new[] { "1 V01 Vite M4", "2 D01 Dado M6" }, listItems.Select(item => $"{item.ID} {item.Codice} {item.Descrizione}"));
				listItems = await articoli.GetItemsIDCodeDescrAsync(new SqlText("Famiglia = 'V'"), new SqlText("Descrizione"));
				Assert.Equal(new long[] { 3, 1 }, listItems.Select(item => item.ID));
			}
		}

		[Fact]
		public async Task DocumentLineByHeaderIDAndLineNumber()
		{
			using (Righe righe = new Righe(_DBParams))
			{
				Riga riga = righe.Item(10, 2);
				Assert.Equal(2, riga.IDArticolo);
				Assert.Equal(3, riga.Quantita);
				Assert.Equal(5, (await righe.ItemAsync(10, 1)).Quantita);
				Assert.Null(righe.Item(10, 9));
			}
		}

		[Fact]
		public async Task AddLinesAndDeleteAllLinesOfADocument()
		{
			using (Righe righe = new Righe(_DBParams))
			{
				// Document 20 is not in the seed, so its lines are added and deleted entirely
				// within this test.
				righe.AddItems(new List<Riga> { new Riga { IDTestata = 20, NumRiga = 1, IDArticolo = 3, Quantita = 1 }, new Riga { IDTestata = 20, NumRiga = 2, IDArticolo = 4, Quantita = 2 } });
				Assert.Equal(4, righe.Item(20, 2).IDArticolo);
				righe.DelAllItems(20);
				Assert.Equal(0, righe.Count("IDTestata = 20"));

				await righe.AddItemsAsync(new List<Riga> { new Riga { IDTestata = 21, NumRiga = 1, IDArticolo = 5, Quantita = 9 } });
				Assert.Equal(9, righe.Item(21, 1).Quantita);
				await righe.DelAllItemsAsync(21);
				// After documents 20 and 21 are removed, only the seed's two lines of document 10
				// remain. This leaves the shared database as the other tests expect it.
				Assert.Equal(2, righe.Count());
			}
		}

		[Fact]
		public async Task DocumentLineRowVersion()
		{
			using (Righe righe = new Righe(_DBParams))
			{
				Assert.Equal(new byte[] { 0xA1 }, righe.GetItemTimeStamp(10, 1));
				Assert.Null(await righe.GetItemTimeStampAsync(10, 9));
			}
		}

		[Fact]
		public void DocumentHeaderNumeroIDFromWSIDAndRowVersion()
		{
			using (Testate testate = new Testate(_DBParams))
			{
				// Document 11 has Numero 8, WSID WS-A belongs to ID 10, and an unknown WSID gives
				// -1.
				Assert.Equal(8, testate.GetNumero(11));
				Assert.Equal(10, testate.GetItemID("WS-A"));
				Assert.Equal(-1, testate.GetItemID("WS-X"));
				Assert.Equal(new byte[] { 0x0B }, testate.GetItemTimeStamp(11));
			}
		}

		[Fact]
		public void BadFilterAndMissingTableReachTheCallerAsSqlException()
		{
			using (Articoli articoli = new Articoli(_DBParams))
			{
				Assert.Contains("no such column: Nonesiste", Assert.Throws<SqlException>(() => articoli.ItemList(Filter: "Nonesiste = 1")).Message);
				Assert.Equal(5, articoli.Count());
			}
			using (Articoli articoli = new Articoli(_DBParams, ViewName: "vNonesiste"))
			{
				// A view name that does not exist fails on the first query, not in the
				// constructor.
				Assert.Contains("no such table: vNonesiste", Assert.Throws<SqlException>(() => articoli.Count()).Message);
			}
		}
	}
}
