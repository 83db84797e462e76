/*
 * Manages the detail rows of a document, each identified by a header ID and a row number. Single
 * rows are read through a SELECT template over the view, built once in the constructor and filled
 * with string.Format, while deletes and timestamp reads go straight to the table. Inserting is
 * left to subclasses through AddItem, which AddItems calls for each element.
 */
using Sydadex.Base.Interfaces;
using Sydadex.DB.SqlServer;
using Sydadex.Shared.Logs;
using Dapper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sydadex.Base.Collections
{
	public abstract class DocBaseRighe<ItemType> : AnagBase
	{
		protected readonly string _TableField_IDTestata;
		protected readonly string _TableField_NumRga;
		protected readonly string _TableField_TimeStampCol = "TimeStampCol";
		private readonly	string	_strGetItemSql;

		/// <summary>
		/// The template is built after the base constructor has run, with {0} and {1} left as
		/// placeholders for the header ID and the row number.
		/// </summary>
		public DocBaseRighe(SqlServerRepository.DBParams DBParams, string TableName, string ViewName,
		                                          string[] ListPrimaryKey, string TableField_IDTestata, string TableField_NumRga)
		                                          : base(DBParams, TableName, ViewName, ListPrimaryKey, null, null)
		{
			_TableField_IDTestata = TableField_IDTestata;
			_TableField_NumRga = TableField_NumRga;
			_strGetItemSql = "SELECT " + string.Join(", ", GetFieldsResolved(null)) + " FROM " + _ViewName + " WHERE " + _TableField_IDTestata + " = {0} AND " + _TableField_NumRga + " = {1}";
		}

		/// <summary>
		/// Logs at Info level, then returns the first matching row mapped to T, or default(T) when
		/// none matches; for header 42 and row 3 the WHERE reads header-column = 42 AND row-column
		/// = 3.
		/// </summary>
		protected T GetItem<T>(long IDTestata, int NumRiga)
		{
			Log.WriteLog(Log.LevelType.Info, Log.LoggerType.Default, $"{nameof(GetItem)}: {typeof(T)} {nameof(IDTestata)} -> {IDTestata} {nameof(NumRiga)} -> {NumRiga}", null, null);

			return _DBConn.QueryFirstOrDefault<T>(string.Format(_strGetItemSql, IDTestata, NumRiga));
		}

		protected async Task<T> GetItemAsync<T>(long IDTestata, int NumRiga)
		{
			Log.WriteLog(Log.LevelType.Info, Log.LoggerType.Default, $"{nameof(GetItemAsync)}: {typeof(T)} {nameof(IDTestata)} -> {IDTestata} {nameof(NumRiga)} -> {NumRiga}", null, null);

			return await _DBConn.QueryFirstOrDefaultAsync<T>(string.Format(_strGetItemSql, IDTestata, NumRiga));
		}

		/// <summary>
		/// Removes every row of the given header with a single DELETE, passing 30 as the last
		/// argument.
		/// </summary>
		public void DelAllItems(long IDTestata)
		{
			_MSSqlServer.ExecuteNonQuery($"DELETE FROM {_TableName} WHERE {_TableField_IDTestata} = {IDTestata}", _DBConn, 30);
		}

		public async Task DelAllItemsAsync(long IDTestata)
		{
			await _MSSqlServer.ExecuteNonQueryAsync($"DELETE FROM {_TableName} WHERE {_TableField_IDTestata} = {IDTestata}", _DBConn, 30);
		}

		public abstract void AddItem(ItemType Item);
		public abstract Task AddItemAsync(ItemType Item);

		/// <summary>
		/// Inserts in list order, one AddItem call at a time; an empty list does nothing.
		/// </summary>
		public void AddItems(List<ItemType> Items)
		{
			for (int intIndex = 0; intIndex < Items.Count; ++intIndex)
				AddItem(Items[intIndex]);
		}

		/// <summary>
		/// Each insert is awaited before the next starts, so calls on the shared connection never
		/// overlap.
		/// </summary>
		public async Task AddItemsAsync(List<ItemType> Items)
		{
			for (int intIndex = 0; intIndex < Items.Count; ++intIndex)
				await AddItemAsync(Items[intIndex]);
		}

		/// <summary>
		/// Reads the row's TimeStampCol from the table as raw bytes, passing null as the last
		/// argument.
		/// </summary>
		public async Task<byte[]> GetItemTimeStampAsync(long IDTestata, int NumRiga)
		{
			var strSql = $"SELECT {_TableField_TimeStampCol} FROM {_TableName} WHERE {_TableField_IDTestata} = {IDTestata} AND {_TableField_NumRga} = {NumRiga}";

			return await _MSSqlServer.ExecuteScalarAsync<byte[]>(strSql, _DBConn, null);
		}

		public byte[] GetItemTimeStamp(long IDTestata, int NumRiga)
		{
			var strSql = $"SELECT {_TableField_TimeStampCol} FROM {_TableName} WHERE {_TableField_IDTestata} = {IDTestata} AND {_TableField_NumRga} = {NumRiga}";

			return _MSSqlServer.ExecuteScalar<byte[]>(strSql, _DBConn, null);
		}
	}
}
