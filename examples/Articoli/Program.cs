/*
 * Connects to the Magazzino database on the server given as the first argument and prints the
 * results of several queries made through the Articoli collection. These include a sorted list,
 * counts and paging, ID and code lookups, a filtered list, and one item read into an Articolo.
 */
using System;
using System.Data;

using Sydadex.Base.Collections;
using Sydadex.Base.Objects.Varie;
using Sydadex.DB.SqlServer;

namespace Articoli
{
	public class Articolo
	{
		public long ID { get; set; }
		public string Codice { get; set; }
		public string Descrizione { get; set; }
		/// <summary>
		/// Main prints these bytes in hex as the row version.
		/// </summary>
		public byte[] TimeStampCol { get; set; }
	}

	/// <summary>The items of the Articoli table: a collection derived as a caller of the library does.</summary>
	public class Articoli : AnagBaseItemWithIDAndCode<long, string>
	{
		/// <summary>
		/// Every instance uses the same fixed table, column and key names, so only the connection
		/// parameters vary.
		/// </summary>
		public Articoli(SqlServerRepository.DBParams DBParams)
			: base(DBParams, "Articoli", "Articoli", "ID", "Codice", new[] { "ID" })
		{
		}

		public Articolo GetArticolo(long ID)
		{
			return GetItem<Articolo>(ID);
		}
	}

	public static class Program
	{
		/// <param name="Args">the server, as host,port</param>
		public static void Main(string[] Args)
		{
			// Args[0] must be present, as host or host,port; the Password is left unset.
			SqlServerRepository.DBParams dbParams = new SqlServerRepository.DBParams { Server = Args[0], Database = "Magazzino", User = "sa" };

			// The using block disposes the collection when printing ends.
			using (Articoli articoli = new Articoli(dbParams))
			{
				Console.WriteLine("ItemList sorted by Codice:");
				// The row indexer looks columns up by name, so ID, Codice and Descrizione must be
				// in the returned table.
				foreach (DataRow row in articoli.ItemList(Sort: "Codice").Rows)
					Console.WriteLine($"  {row["ID"]}  {row["Codice"],-12} {row["Descrizione"]}");

				Console.WriteLine($"Count: {articoli.Count()}, pages of 2 rows: {articoli.GetPageCount(2)}");
				Console.WriteLine($"GetItemID(\"VITE-M6\"): {articoli.GetItemID("VITE-M6")}, GetItemCode(3): {articoli.GetItemCode(3)}");

				Console.WriteLine("GetItemsIDCodeDescr, ID <= 3, sorted by Descrizione:");
				foreach (ItemIDCodeDescr<long, string> item in articoli.GetItemsIDCodeDescr("ID <= 3", "Descrizione"))
					Console.WriteLine($"  {item.ID}  {item.Codice,-12} {item.Descrizione}");

				Console.WriteLine($"Page 2 of 2 rows sorted by Codice, IDs: {string.Join(", ", articoli.GetPageIDs(2, 2, Sort: "Codice"))}");

				Articolo articolo = articoli.GetArticolo(4);
				// The row version is printed as hexadecimal text.
				Console.WriteLine($"Item 4: {articolo.Codice} {articolo.Descrizione}, row version {Convert.ToHexString(articolo.TimeStampCol)}");
			}
		}
	}
}
