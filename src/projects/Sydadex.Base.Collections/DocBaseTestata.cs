/*
 * Handles document headers keyed by a long ID. It adds lookups of a header's number, of its ID by
 * a separate string key column and of its timestamp, each done as one scalar query on the table.
 */
using System;
using System.Collections.Generic;

using Sydadex.Base.Interfaces;
using Sydadex.Shared;
using Sydadex.Shared.Logs;
using Sydadex.DB.SqlServer;
using Sydadex.Base.Objects.Varie;

namespace Sydadex.Base.Collections
{
	public abstract class DocBaseTestate<NumType> : AnagBaseItemWithID<long>
	{
		private	readonly	string _TableField_Numero;
		private const	string	_TableField_TimeStampCol = "TimeStampCol";
		private readonly	string	_TableField_WSID;

		public NumType  GetNumero(long IDTestata)
		{
			Log.WriteLog(Log.LevelType.Debug, Log.LoggerType.Default, $"DocBaseTestata GetNumero IDTestata -> {IDTestata}", null, null);

			// The scalar object is cast straight to NumType, so the column's stored type must
			// match NumType exactly.
			return (NumType) _MSSqlServer.ExecuteScalar($"SELECT {_TableField_Numero} FROM {_TableName} WHERE {_TableField_ID} = {IDTestata}", _DBConn);
		}

		public long GetItemID(string WSID)
		{
			// Single quotes in WSID are doubled before it is embedded as a literal, and a query
			// that finds no row gives -1.
			var	strSql = "SELECT " + _TableField_ID + " FROM " + _TableName + " WHERE " + _TableField_WSID + " = '" + WSID?.Replace("'", "''") + "'";
			var	value = _MSSqlServer.ExecuteScalar(strSql, _DBConn);
			return value == null ? -1 : ((long) value); 
		}

		public byte[] GetItemTimeStamp(long IDTestata)
		{
			return _MSSqlServer.ExecuteScalar<byte[]>($"SELECT {_TableField_TimeStampCol} FROM {_TableName} WHERE {_TableField_ID} = {IDTestata}", _DBConn, null);
		}

		public DocBaseTestate(SqlServerRepository.DBParams DBParams, string TableName, string ViewName, string TableField_IDTestata, string TableField_Numero, string TableField_WSID, string[] ListPrimaryKey, Dictionary<string, string> CustomFields = null)
			: base(DBParams, TableName, ViewName, TableField_IDTestata, ListPrimaryKey, CustomFields, null)
		{
			_TableField_Numero = TableField_Numero;
			_TableField_WSID = TableField_WSID;
		}
	}
}
