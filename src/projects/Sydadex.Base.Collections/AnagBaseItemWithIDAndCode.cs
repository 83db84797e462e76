/*
 * Adds code-based lookups to an item collection whose rows carry a code column alongside their ID
 * column. Each method builds its SQL as text from the column, table and view names held in
 * readonly fields. String keys are trimmed, have their single quotes doubled and are wrapped in
 * quotes, while keys of other types are embedded through their formatted value. GetItemID,
 * GetItemCode and the uniqueness check query the table, while the list methods read the view and
 * append the caller's filter and sort text verbatim. When the ID or code column name is empty, the
 * lookup and uniqueness methods return a sentinel, true or an empty list without querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Sydadex.Base.Interfaces;
using Sydadex.Shared;
using Sydadex.DB.SqlServer;
using Sydadex.Base.Objects.Varie;

namespace Sydadex.Base.Collections
{
	/// <summary>
	/// IDType and CodeType are the CLR types of the ID and code columns; a string key is written as
	/// a quoted literal and every other type is written through its formatted value.
	/// </summary>
	public abstract class AnagBaseItemWithIDAndCode<IDType, CodeType> : AnagBaseItemWithID<IDType>
	{
		/// <summary>
		/// Name of the code column, set only by the constructor; an empty value makes the ID and
		/// code lookups skip the database.
		/// </summary>
		protected readonly string _TableField_Codice;
		/// <summary>
		/// Readonly with an initializer and never reassigned, so GetItemDescrSQL always selects a
		/// column named Descrizione.
		/// </summary>
		protected readonly string _TableField_Descrizione = "Descrizione";

		/// <summary>
		/// Passes only a WHERE condition to the inherited Count: the string code " AB'1 " becomes
		/// code-column = 'AB''1', and the method returns true when at least one row matches.
		/// </summary>
		public bool   ItemCodeExist(CodeType Code)
		{
			string  strSql;

			if (Code is string)
				strSql = _TableField_Codice + " = '" + Code.ToString().Trim().Replace("'", "''") + "'" ;
			else
				strSql = string.Format("{0} = {1}", _TableField_Codice, Code);

			return (Count(strSql) > 0);
		}

		protected bool  CheckUniqueItemCode(CodeType Code, IDType ItemID)
		{
			if (string.IsNullOrEmpty(_TableField_ID) || string.IsNullOrEmpty(_TableField_Codice))
				return true;

			string  strSql;

			if (Code is string)
				strSql = "SELECT COUNT(*) FROM " + _TableName + " WHERE " + _TableField_Codice + " = '" + Code.ToString().Trim().Replace("'", "''") + "'"
						 + ((ItemID == null || !(ItemID is string) && Convert.ToInt64(ItemID) == -1) ? string.Empty : string.Format(" AND {0} <> @ItemID", _TableField_ID));
			else
				strSql = string.Format("SELECT COUNT(*) FROM {0} WHERE {1} = {2}{3}", _TableName, _TableField_Codice, Code, ((ItemID == null || !(ItemID is string) && Convert.ToInt64(ItemID) == -1) ? string.Empty : string.Format(" AND {0} <> @ItemID", _TableField_ID)));

			return (_DBConn.ExecuteScalar<int>(strSql, new { ItemID }) == 0);
		}

		/// <summary>
		/// Returns the ID of the row holding Code, or a sentinel: an empty string for string IDs,
		/// -1L for long and a boxed int -1 otherwise, which unboxes only when IDType is int. The
		/// same sentinel is also handed to ExecuteScalar.
		/// </summary>
		public IDType  GetItemID(CodeType Code)
		{
			if (string.IsNullOrEmpty(_TableField_ID) || string.IsNullOrEmpty(_TableField_Codice))
				return typeof(IDType) == typeof(string) ? (IDType)(object) string.Empty : typeof(IDType) == typeof(long) ? (IDType)(object) (-1L) : (IDType)(object) (-1);  

			string  strSql;

			if (Code is string)
				strSql = @"SELECT " + _TableField_ID + " FROM " + _TableName + " WHERE " + _TableField_Codice + " = '" + Code.ToString().Trim().Replace("'", "''") + "'";
			else
				strSql = string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", _TableField_ID, _TableName, _TableField_Codice, Code);

			return _MSSqlServer.ExecuteScalar<IDType>(strSql, _DBConn, typeof(IDType) == typeof(string) ? (IDType)(object) string.Empty : typeof(IDType) == typeof(long) ? (IDType)(object) (-1L) : (IDType)(object) (-1));  
		}

		/// <summary>
		/// Same lookup as GetItemID but with TOP 1, so at most one row is read when several rows
		/// share the code.
		/// </summary>
		public async Task<IDType>  GetItemIDAsync(CodeType Code)
		{
			if (string.IsNullOrEmpty(_TableField_ID) || string.IsNullOrEmpty(_TableField_Codice))
				return typeof(IDType) == typeof(string) ? (IDType)(object) string.Empty : typeof(IDType) == typeof(long) ? (IDType)(object) (-1L) : (IDType)(object) (-1);  

			string  strSql;

			if (Code is string)
				strSql = @"SELECT TOP 1 " + _TableField_ID + " FROM " + _TableName + " WHERE " + _TableField_Codice + " = '" + Code.ToString().Trim().Replace("'", "''") + "'";
			else
				strSql = string.Format("SELECT TOP 1 {0} FROM {1} WHERE {2} = {3}", _TableField_ID, _TableName, _TableField_Codice, Code);

			return await _MSSqlServer.ExecuteScalarAsync<IDType>(strSql, _DBConn, typeof(IDType) == typeof(string) ? (IDType)(object) string.Empty : typeof(IDType) == typeof(long) ? (IDType)(object) (-1L) : (IDType)(object) (-1));  
		}

		/// <summary>
		/// Reverse of GetItemID: finds the code for an ID, quoting the ID when it is a string and
		/// applying the same sentinel rules to CodeType.
		/// </summary>
		public virtual CodeType	GetItemCode(IDType ID)
		{
			if (string.IsNullOrEmpty(_TableField_ID) || string.IsNullOrEmpty(_TableField_Codice))
				return typeof(CodeType) == typeof(string) ? (CodeType)(object) string.Empty : typeof(CodeType) == typeof(long) ? (CodeType)(object) (-1L) : (CodeType)(object) (-1);  

			string	strSql;

			if (ID is string)
				strSql = "SELECT TOP 1 " + _TableField_Codice + " FROM " + _TableName + " WHERE " + _TableField_ID + " = '" + ID.ToString().Trim().Replace("'", "''") + "'";
			else
				strSql = string.Format("SELECT TOP 1 {0} FROM {1} WHERE {2} = {3}", _TableField_Codice, _TableName, _TableField_ID, ID);

			return _MSSqlServer.ExecuteScalar<CodeType>(strSql, _DBConn, typeof(CodeType) == typeof(string) ? (CodeType)(object)string.Empty : typeof(CodeType) == typeof(long) ? (CodeType)(object)(-1L) : (CodeType)(object)(-1));  
		}

		public virtual async Task<CodeType>  GetItemCodeAsync(IDType ID)
		{
			if (string.IsNullOrEmpty(_TableField_ID) || string.IsNullOrEmpty(_TableField_Codice))
				return typeof(CodeType) == typeof(string) ? (CodeType)(object) string.Empty : typeof(CodeType) == typeof(long) ? (CodeType)(object) (-1L) : (CodeType)(object) (-1);  

			string	strSql;

			if (ID is string)
				strSql = "SELECT TOP 1 " + _TableField_Codice + " FROM " + _TableName + " WHERE " + _TableField_ID + " = '" + ID.ToString().Trim().Replace("'", "''") + "'";
			else
				strSql = string.Format("SELECT TOP 1 {0} FROM {1} WHERE {2} = {3}", _TableField_Codice, _TableName, _TableField_ID, ID);

			return await _MSSqlServer.ExecuteScalarAsync<CodeType>(strSql, _DBConn, typeof(CodeType) == typeof(string) ? (CodeType)(object) string.Empty : typeof(CodeType) == typeof(long) ? (CodeType)(object) (-1L) : (CodeType)(object) (-1));  
		}

		/// <summary>
		/// Lists codes from the view; Filter and Sort are appended verbatim after WHERE and ORDER
		/// BY, and a TopN above zero adds TOP n.
		/// </summary>
		public Collection<CodeType>  GetItemCodes(string Filter = null, string Sort = null, string[] SortFields = null, int TopN = 0, bool Distinct = false)
		{
			if (string.IsNullOrEmpty(_TableField_Codice))
				return new Collection<CodeType>();

			// Sort fields are selected as well, with the code column appended when absent:
			// SortFields {"A", "B"} gives "A, B, code-column", while a list that already holds the
			// code column is used unchanged.
			string	fields = (SortFields == null || SortFields.IsNullOrEmpty()) ? _TableField_Codice : string.Join(", ", SortFields) + ((Array.IndexOf(SortFields, _TableField_Codice) == -1) ? ", " + _TableField_Codice : string.Empty);
			string	strSql = "SELECT" + ((TopN > 0) ? string.Format(" TOP {0}", TopN) : string.Empty) + " " + fields + " FROM " + _ViewName;

			if (!string.IsNullOrEmpty(Filter))
				strSql = strSql + " WHERE " + Filter;
			if (!string.IsNullOrEmpty(Sort))
				strSql = strSql + " ORDER BY " + Sort; 

			Collection<CodeType>	colItems = new Collection<CodeType>();
			using (var dr = _MSSqlServer.ExecuteReader(strSql, _DBConn, System.Data.CommandBehavior.SingleResult, 360))
			{
				while (dr.Read())
				{
					var	item = (CodeType) dr[_TableField_Codice];
					// Distinct is applied in memory with a linear IndexOf that keeps the first
					// occurrence in read order; since the server applies TOP first, fewer than
					// TopN codes can come back.
					if (Distinct)
					{
						if (colItems.IndexOf(item) == -1)
							colItems.Add(item);
					}
					else
						colItems.Add(item);
				}
			}

			return colItems;
		}	

		/// <summary>
		/// Aliases the columns as ID, Codice and Descrizione so that Dapper can map each row onto
		/// ItemIDCodeDescr by those names.
		/// </summary>
		private string	GetItemDescrSQL(string Filter, string Sort)
		{
			var	sbSql= new StringBuilder("SELECT " + _TableField_ID + " AS ID, " + _TableField_Codice + " AS Codice, " + _TableField_Descrizione + " AS Descrizione FROM " + _ViewName);
			if (!string.IsNullOrEmpty(Filter))
				sbSql.Append(" WHERE " + Filter);
			if (!string.IsNullOrEmpty(Sort))
				sbSql.Append(" ORDER BY " + Sort); 

			return sbSql.ToString();
		}

		public List<ItemIDCodeDescr<IDType, CodeType>>	GetItemsIDCodeDescr(string Filter, string Sort)
		{
			return SqlMapper.Query<ItemIDCodeDescr<IDType, CodeType>>(_DBConn, GetItemDescrSQL(Filter, Sort)).ToList();
		}

		/// <summary>
		/// The filter and sort objects become SQL text through their ToString; a null one leaves
		/// out its WHERE or ORDER BY clause.
		/// </summary>
		public List<ItemIDCodeDescr<IDType, CodeType>>	GetItemsIDCodeDescr(IListFilter Filter = null, IListSort Sort = null)
		{
			return GetItemsIDCodeDescr((Filter == null) ? null : Filter.ToString(), (Sort == null) ? null : Sort.ToString());
		}

		private async Task<List<ItemIDCodeDescr<IDType, CodeType>>>	GetItemsIDCodeDescrAsync(string  Filter = null, string Sort = null)
		{
			var	coll = await _DBConn.QueryAsync<ItemIDCodeDescr<IDType, CodeType>>(GetItemDescrSQL(Filter, Sort));
			return coll.ToList();
		}

		public async Task<List<ItemIDCodeDescr<IDType, CodeType>>> GetItemsIDCodeDescrAsync(IListFilter Filter = null, IListSort Sort = null)
		{
			return await GetItemsIDCodeDescrAsync(Filter?.ToString(), Sort?.ToString());
		}

		/// <summary>
		/// Only the code column name is kept here; every other setting goes to the base
		/// constructor.
		/// </summary>
		public AnagBaseItemWithIDAndCode(SqlServerRepository.DBParams DBParams, string TableName, string ViewName, string TableField_ID, string TableField_Codice, string[] ListPrimaryKey, Dictionary<string, string> CustomFields = null, List<string> SqlJoins = null)
			: base(DBParams, TableName, ViewName, TableField_ID, ListPrimaryKey, CustomFields, SqlJoins)
		{
			_TableField_Codice = TableField_Codice;
		}
	}
}
