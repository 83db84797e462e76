/*
 * Extends the view reader with operations keyed on a single ID column of type IDType: listing IDs,
 * paging IDs with ROW_NUMBER, loading one row by ID through Dapper, and reading and comparing a
 * row timestamp. The ID queries reuse the base class's custom-field CTE and joins, so their
 * filters and sorts may name custom-field aliases. The single-row query is prepared in the
 * constructor after the base constructor has opened the connection and stored the custom fields,
 * and it binds @ID as a parameter. The timestamp methods query _TableName directly and compare
 * byte arrays, so a caller can tell whether a row's stored timestamp still equals one read
 * earlier.
 */
using Sydadex.Base.Interfaces;
using Sydadex.DB.SqlServer;
using Sydadex.Shared;
using Sydadex.Shared.Logs;
using Dapper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;

namespace Sydadex.Base.Collections
{
    public abstract class AnagBaseItemWithID<IDType> : AnagBase
    {

        protected readonly string _TableField_ID;

        /// <summary>
        /// Fixed column name read by both timestamp queries; no constructor changes it.
        /// </summary>
        protected readonly string _TableField_TimeStamp = "TimeStampCol";
        private readonly string _strGetItemSql;


        #region GetItemsID
        private string GetItemIDsSQL(string Filter = null, string Sort = null, int TopN = 0)
        {
            StringBuilder strbSQL;
            if (_CustomFields == null || _CustomFields.Count == 0)
            {
                // A positive TopN adds a TOP clause, so TopN 5 gives "SELECT TOP 5 ID FROM V"; 0
                // or less returns every match.
                strbSQL = new StringBuilder("SELECT " + (TopN > 0 ? $"TOP {TopN} " : string.Empty) + _TableField_ID + " FROM " + _ViewName);
            }
            else
            {
                strbSQL = new StringBuilder("WITH tmp AS (SELECT " + String.Join(", ", GetFieldsResolved(null)) + " FROM " + _ViewName);
                if (_SqlJoins != null && _SqlJoins.Count > 0)
                {
                    foreach (string strJoin in _SqlJoins)
                    {
                        strbSQL.Append(" " + strJoin);
                    }
                }
                strbSQL.Append(") SELECT " + (TopN > 0 ? $"TOP {TopN} " : string.Empty) + _TableField_ID + " FROM tmp");
            }

            if (!string.IsNullOrEmpty(Filter))
            {
                strbSQL.Append(" WHERE " + Filter);
            }

            if (!string.IsNullOrEmpty(Sort))
            {
                strbSQL.Append(" ORDER BY " + Sort);
            }

            return strbSQL.ToString();
        }

        public virtual Collection<IDType> GetItemsID(string Filter = null, string Sort = null, int TopN = 0)
        {
            Collection<IDType> RecordIds = new Collection<IDType>();
            using (SqlDataReader dr = _MSSqlServer.ExecuteReader(GetItemIDsSQL(Filter, Sort, TopN), _DBConn, CommandBehavior.SingleResult, 360))
            {
                while (dr.Read())
                {
                    // Each value is unboxed directly to IDType, so the column's type must match
                    // exactly (an int column for IDType int), and a NULL ID makes the cast throw
                    // InvalidCastException.
                    RecordIds.Add((IDType)dr[_TableField_ID]);
                }
            }
            return RecordIds;
        }

        public virtual Collection<IDType> GetItemsID(IListFilter Filter = null, IListSort Sort = null, int TopN = 0)
        {
            string SQL = GetItemIDsSQL(Filter?.ToString(), Sort?.ToString(), TopN);

            Collection<IDType> RecordIds = new Collection<IDType>();
            using (SqlDataReader dr = _MSSqlServer.ExecuteReader(SQL, _DBConn, CommandBehavior.SingleResult, 360))
            {
                while (dr.Read())
                {
                    RecordIds.Add((IDType)dr[_TableField_ID]);
                }
            }
            return RecordIds;
        }

        public virtual async Task<Collection<IDType>> GetItemsIDAsync(IListFilter Filter = null, IListSort Sort = null, int TopN = 0)
        {
            string SQL = GetItemIDsSQL(Filter?.ToString(), Sort?.ToString(), TopN);

            Collection<IDType> IDs = new Collection<IDType>();
            using (SqlDataReader dr = await _MSSqlServer.ExecuteReaderAsync(SQL, _DBConn, CommandBehavior.SingleResult, 360))
            {
                while (dr.Read())
                {
                    IDs.Add((IDType)dr[_TableField_ID]);
                }
            }
            return IDs;
        }
        #endregion

        #region GetPageIDs
        private string GetPageIDsSQL(int PageNumber, int MaxPageRows, string Filter, string Sort)
        {
            // ROW_NUMBER needs an ORDER BY, so an empty Sort falls back to the ID column.
            if (string.IsNullOrEmpty(Sort))
                Sort = _TableField_ID;

            // PageNumber is 1-based: page 3 with 10 rows per page covers rows 21 to 30, and page 1
            // covers rows 1 to 10. Page 0 gives -9 to 0, which matches no rows.
            int intBeginRows = (MaxPageRows * (PageNumber - 1)) + 1;
            int intEndRows = intBeginRows + MaxPageRows - 1;

            StringBuilder strbSELECT;
            if (_CustomFields == null || _CustomFields.Count == 0)
            {
                // Without custom fields the filter sits inside tmp before numbering, so rows are
                // numbered only among the matches.
                strbSELECT = new StringBuilder("WITH tmp AS (SELECT " + _TableField_ID + ", ROW_NUMBER() OVER (ORDER BY " + Sort + ") AS RowNum FROM " + _ViewName);
                if (!String.IsNullOrEmpty(Filter))
                {
                    strbSELECT.Append(" WHERE " + Filter);
                }
                strbSELECT.Append($") SELECT {_TableField_ID} FROM tmp WHERE RowNum BETWEEN {intBeginRows} And {intEndRows} ORDER BY RowNum");
            }
            else
            {
                strbSELECT = new StringBuilder("WITH tmp AS (SELECT " + String.Join(", ", GetFieldsResolved(null)) + " FROM " + _ViewName);
                if (_SqlJoins != null && _SqlJoins.Count > 0)
                {
                    foreach (string strJoin in _SqlJoins)
                    {
                        strbSELECT.Append(" " + strJoin);
                    }
                }
                // With custom fields a second CTE numbers the rows of tmp, which lets Filter and
                // Sort use the custom-field aliases.
                strbSELECT.Append("), tmp2 AS (SELECT " + _TableField_ID + ", ROW_NUMBER() OVER (ORDER BY " + Sort + ") AS RowNum FROM tmp");
                if (!String.IsNullOrEmpty(Filter))
                {
                    strbSELECT.Append(" WHERE " + Filter);
                }
                strbSELECT.Append($") SELECT {_TableField_ID} FROM tmp2 WHERE RowNum BETWEEN {intBeginRows} And {intEndRows} ORDER BY RowNum");
            }

            return strbSELECT.ToString();

        }

        public virtual Collection<IDType> GetPageIDs(int PageNumber, int MaxPageRows,
                                                     string Filter = null, string Sort = null)
        {
            Collection<IDType> RecordIds = new Collection<IDType>();
            using (SqlDataReader dr = _MSSqlServer.ExecuteReader(GetPageIDsSQL(PageNumber, MaxPageRows, Filter, Sort), _DBConn, CommandBehavior.SingleResult, 360))
            {
                while (dr.Read())
                {
                    RecordIds.Add((IDType)dr[_TableField_ID]);
                }
            }
            return RecordIds;
        }

        public virtual async Task<List<IDType>> GetPageIDsAsync(int PageNumber, int MaxPageRows, IListFilter Filter = null, IListSort Sort = null)
        {
            List<IDType> IDsReturn = new List<IDType>();
            using (SqlDataReader dr = await _MSSqlServer.ExecuteReaderAsync(GetPageIDsSQL(PageNumber, MaxPageRows, Filter?.ToString(), Sort?.ToString()), _DBConn, CommandBehavior.SingleResult, 360))
            {
                while (dr.Read())
                {
                    IDsReturn.Add((IDType)dr[_TableField_ID]);
                }
            }
            return IDsReturn;
        }
        #endregion

        protected T GetItem<T>(IDType ID)
        {
            Log.WriteLog(Log.LevelType.Info, Log.LoggerType.None, $"{nameof(GetItem)}: {typeof(T)} {nameof(ID)} = {ID}");
            // Dapper binds ID to @ID from the anonymous object, and QueryFirstOrDefault returns
            // default(T) when no row matches.
            return _DBConn.QueryFirstOrDefault<T>(_strGetItemSql, new { ID });
        }

        protected async Task<T> GetItemAsync<T>(IDType ID)
        {
            Log.WriteLog(Log.LevelType.Info, Log.LoggerType.None, $"{nameof(GetItemAsync)}: {typeof(T)} {nameof(ID)} = {ID}");
            return await _DBConn.QueryFirstOrDefaultAsync<T>(_strGetItemSql, new { ID });
        }
        private byte[] ConvertToByteArray(object obj)
        {
            // Null passes through as null, while any value that is not a byte array, DBNull
            // included, makes the cast throw InvalidCastException.
            if (obj == null)
                return null;
            else
                return (byte[])obj;
        }

        #region Time Stamp
        public bool CheckTimeStamps(object DBTimeStamp, object ItemTimeStamp)
        {
            Byte[] btDBTimeStamp = ConvertToByteArray(DBTimeStamp);
            Byte[] btItemTimeStamp = ConvertToByteArray(ItemTimeStamp);

            // Compares byte by byte; a null on either side or a difference in length counts as a
            // mismatch, so two nulls return false. For example, {0,1,2} and {0,1,3} differ at
            // index 2.
            bool boolReturn = true;
            if ((btDBTimeStamp == null) || (btItemTimeStamp == null) || (btDBTimeStamp.Length != btItemTimeStamp.Length))
                boolReturn = false;
            else
            {
                for (int intByteCount = 0; intByteCount <= btDBTimeStamp.Length - 1; intByteCount++)
                {
                    if (btDBTimeStamp[intByteCount] != btItemTimeStamp[intByteCount])
                    {
                        boolReturn = false;
                        break;
                    }
                }
            }

            return boolReturn;
        }
        public byte[] GetItemTimeStamp(IDType ID)
        {
            // Without an ID column no WHERE clause can be built, so null is returned.
            if (string.IsNullOrEmpty(_TableField_ID))
            {
                return null;
            }

            // String IDs are trimmed, have single quotes doubled and are wrapped in quotes, so
            // "A'B " becomes 'A''B'. Other types are written with their default string form, and
            // the query reads _TableName rather than the view.
            string strSQL = ID is string ? "SELECT " + _TableField_TimeStamp + " FROM " + _TableName + " WHERE " + _TableField_ID + " = '" + ID.ToString().Trim().Replace("'", "''") + "'"
                                         : string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", _TableField_TimeStamp, _TableName, _TableField_ID, ID);
            return _MSSqlServer.ExecuteScalar<byte[]>(strSQL, this._DBConn);
        }

        public async Task<byte[]> GetItemTimeStampAsync(IDType ID)
        {
            if (string.IsNullOrEmpty(_TableField_ID))
            {
                return null;
            }

            string strSQL = ID is string ? "SELECT " + _TableField_TimeStamp + " FROM " + _TableName + " WHERE " + _TableField_ID + " = '" + ID.ToString().Trim().Replace("'", "''") + "'"
                                         : string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", _TableField_TimeStamp, _TableName, _TableField_ID, ID);
            return await _MSSqlServer.ExecuteScalarAsync<byte[]>(strSQL, this._DBConn);
        }
        #endregion

        public AnagBaseItemWithID(SqlServerRepository.DBParams DBParams,
                                  string TableName, string ViewName,
                                  string TableField_ID,
                                  String[] ListPrimaryKey,
                                  Dictionary<string, string> CustomFields = null, List<string> SqlJoins = null) : base(DBParams, TableName, ViewName, ListPrimaryKey, CustomFields, SqlJoins)
        {
            // The base constructor has already run and opened the connection; the ID column must
            // be set here before the single-row query that uses it is built.
            _TableField_ID = TableField_ID;

            _ListPrimaryKey = ListPrimaryKey;

            // Unlike the list queries, this one selects the resolved columns directly, with the
            // joins after the view, so the WHERE below matches the ID column rather than a CTE
            // alias.
            StringBuilder strb = new StringBuilder("SELECT " + String.Join(", ", GetFieldsResolved(null)) + " FROM " + _ViewName);
            if (_SqlJoins != null && _SqlJoins.Count > 0)
            {
                foreach (string strJoin in _SqlJoins)
                {
                    strb.Append(" " + strJoin);
                }
            }
            strb.Append(" WHERE " + _TableField_ID + " = @ID");

            _strGetItemSql = strb.ToString();
        }
    }
}
