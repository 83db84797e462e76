using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Sydadex.Base.Interfaces;
using Sydadex.Base.Objects.Varie;
using Sydadex.DB.SqlServer;
using SqlServerStandIn;

namespace Sydadex.Base.Collections.Tests
{
	/// <summary>The SQL Server stand-in, started in-process on a free loopback port with the seed below.</summary>
	public sealed class StandInFixture : IDisposable
	{
		private const string _Seed = @"
CREATE TABLE Famiglie (Famiglia NVARCHAR(10), NomeFamiglia NVARCHAR(50));
INSERT INTO Famiglie VALUES ('V', 'Viti'), ('D', 'Dadi');
CREATE TABLE Articoli (ID BIGINT PRIMARY KEY, Codice NVARCHAR(20), Descrizione NVARCHAR(100), Famiglia NVARCHAR(10), TimeStampCol ROWVERSION);
INSERT INTO Articoli VALUES (1, 'V01', 'Vite M4', 'V', x'01'), (2, 'D01', 'Dado M6', 'D', x'02'), (3, 'V02', 'Vite M3', 'V', x'03'),
	(4, 'D02', 'Dado M5', 'D', x'04'), (5, 'R01', 'Rondella', NULL, NULL);
CREATE VIEW vArticoli AS SELECT * FROM Articoli;
CREATE TABLE Magazzini (ID NVARCHAR(10) PRIMARY KEY, Codice NVARCHAR(10), Descrizione NVARCHAR(50));
INSERT INTO Magazzini VALUES ('M1', 'SEDE', 'Sede'), ('M2', 'ESTERNO', 'Esterno');
CREATE TABLE DocTestate (ID BIGINT PRIMARY KEY, Numero INT, WSID NVARCHAR(40), TimeStampCol ROWVERSION);
INSERT INTO DocTestate VALUES (10, 7, 'WS-A', x'0A'), (11, 8, 'WS-B', x'0B');
CREATE TABLE DocRighe (IDTestata BIGINT, NumRiga INT, IDArticolo BIGINT, Quantita INT, TimeStampCol ROWVERSION);
INSERT INTO DocRighe VALUES (10, 1, 1, 5, x'A1'), (10, 2, 2, 3, x'A2');";

		/// <summary>
		/// Port 0 lets the listener take any free port, so tests read the real port back through
		/// Port. The fixture builds the server once and disposes it in Dispose.
		/// </summary>
		private readonly TdsServer _Server = new TdsServer(0, _Seed);

		public SqlServerRepository.DBParams DBParams => new SqlServerRepository.DBParams { Server = "127.0.0.1," + _Server.Port, Database = "Test", User = "test" };

		public void Dispose()
		{
			_Server.Dispose();
		}
	}

	/// <summary>The text of a WHERE or an ORDER BY, as a caller's filter and sort give it.</summary>
	public class SqlText : IListFilter, IListSort
	{
		/// <summary>
		/// ToString gives the text back unchanged, so one instance can serve as either a WHERE or
		/// an ORDER BY.
		/// </summary>
		private readonly string _Text;

		public SqlText(string Text)
		{
			_Text = Text;
		}

		public override string ToString()
		{
			return _Text;
		}
	}

	public class Articolo
	{
		public long ID { get; set; }
		public string Codice { get; set; }
		public string Descrizione { get; set; }
		public string NomeFamiglia { get; set; }
		public byte[] TimeStampCol { get; set; }
	}

	public class Articoli : AnagBaseItemWithIDAndCode<long, string>
	{
		/// <summary>
		/// ViewName and TableField_Codice can be overridden. The tests use this to point at a view
		/// that does not exist ("vNonesiste") and to use Famiglia as the code column.
		/// </summary>
		public Articoli(SqlServerRepository.DBParams DBParams, string TableField_Codice = "Codice", string ViewName = "vArticoli", Dictionary<string, string> CustomFields = null, List<string> SqlJoins = null)
			: base(DBParams, "Articoli", ViewName, "ID", TableField_Codice, new[] { "ID" }, CustomFields, SqlJoins)
		{
		}

		/// <returns>The collection with the custom field NomeFamiglia, taken from a join</returns>
		public static Articoli WithFamiglia(SqlServerRepository.DBParams DBParams)
		{
			// The custom field maps the name NomeFamiglia to the qualified column
			// Famiglie.NomeFamiglia, and the LEFT JOIN makes that table available. FieldsResolved
			// then turns "NomeFamiglia" into "Famiglie.NomeFamiglia AS NomeFamiglia".
			return new Articoli(DBParams, CustomFields: new Dictionary<string, string> { ["NomeFamiglia"] = "Famiglie.NomeFamiglia" },
			                    SqlJoins: new List<string> { "LEFT JOIN Famiglie ON Famiglie.Famiglia = vArticoli.Famiglia" });
		}

		/// <summary>
		/// Reads the base class's protected _DBConn, so the tests can see whether the connection is
		/// open.
		/// </summary>
		public ConnectionState State => _DBConn.State;

		public string[] FieldsResolved(string[] Fields)
		{
			return GetFieldsResolved(Fields);
		}

		public List<Articolo> Items(IListFilter Filter, IListSort Sort)
		{
			return GetItems<Articolo>(Filter, Sort);
		}

		public Task<List<Articolo>> ItemsAsync(IListFilter Filter, IListSort Sort)
		{
			return GetItemsAsync<Articolo>(Filter, Sort);
		}

		public Task<List<object>> RowsAsync(string[] Fields, IListFilter Filter, IListSort Sort)
		{
			return GetItemsAsync(Fields, Filter, Sort);
		}

		public Articolo Item(long ID)
		{
			return GetItem<Articolo>(ID);
		}

		public Task<Articolo> ItemAsync(long ID)
		{
			return GetItemAsync<Articolo>(ID);
		}

		public bool UniqueCode(string Code, long ItemID)
		{
			return CheckUniqueItemCode(Code, ItemID);
		}
	}

	/// <summary>A collection whose ID is text</summary>
	public class Magazzini : AnagBaseItemWithIDAndCode<string, string>
	{
		public Magazzini(SqlServerRepository.DBParams DBParams)
			: base(DBParams, "Magazzini", "Magazzini", "ID", "Codice", new[] { "ID" })
		{
		}

		public ItemIDCodeDescr<string, string> Item(string ID)
		{
			return GetItem<ItemIDCodeDescr<string, string>>(ID);
		}

		public bool UniqueCode(string Code, string ItemID)
		{
			return CheckUniqueItemCode(Code, ItemID);
		}
	}

	public class Riga
	{
		public long IDTestata { get; set; }
		public int NumRiga { get; set; }
		public long IDArticolo { get; set; }
		public int Quantita { get; set; }
	}

	public class Righe : DocBaseRighe<Riga>
	{
		public Righe(SqlServerRepository.DBParams DBParams)
			: base(DBParams, "DocRighe", "DocRighe", new[] { "IDTestata", "NumRiga" }, "IDTestata", "NumRiga")
		{
		}

		private string GetInsertSql(Riga Item)
		{
			return $"INSERT INTO {_TableName} (IDTestata, NumRiga, IDArticolo, Quantita) VALUES ({Item.IDTestata}, {Item.NumRiga}, {Item.IDArticolo}, {Item.Quantita})";
		}

		public override void AddItem(Riga Item)
		{
			_MSSqlServer.ExecuteNonQuery(GetInsertSql(Item), _DBConn, 30);
		}

		public override Task AddItemAsync(Riga Item)
		{
			return _MSSqlServer.ExecuteNonQueryAsync(GetInsertSql(Item), _DBConn, 30);
		}

		public Riga Item(long IDTestata, int NumRiga)
		{
			return GetItem<Riga>(IDTestata, NumRiga);
		}

		public Task<Riga> ItemAsync(long IDTestata, int NumRiga)
		{
			return GetItemAsync<Riga>(IDTestata, NumRiga);
		}
	}

	public class Testate : DocBaseTestate<int>
	{
		/// <summary>
		/// Passes "Numero" and "WSID" after the ID column. The tests use them through GetNumero and
		/// GetItemID(string).
		/// </summary>
		public Testate(SqlServerRepository.DBParams DBParams)
			: base(DBParams, "DocTestate", "DocTestate", "ID", "Numero", "WSID", new[] { "ID" })
		{
		}
	}
}
