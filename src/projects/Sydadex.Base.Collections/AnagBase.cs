/*
 * Builds SQL text for reading one view and runs it on a single SqlServerRepository connection that
 * is opened in the constructor and kept until Dispose. Each public query turns fields, filter and
 * sort into SQL through a private builder, then hands the text to the repository or to Dapper on
 * _DBConn. When custom fields are configured, the builders wrap the view and any joins in a CTE
 * named tmp, so filters and sorts can use the custom-field aliases. GetFieldsResolved is the
 * shared step that expands field names into "expression AS alias" columns, and subclasses get
 * typed reads through GetItems and GetItemsAsync.
 */
using Sydadex.Base.Interfaces;
using Sydadex.DB.SqlServer;
using Sydadex.Shared;
using Sydadex.Shared.Logs;
using Dapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sydadex.Base.Collections
{
    /// <summary>
    /// Subclasses supply the table, view, list key and optional custom fields and joins; every
    /// other value is derived from these in the constructor.
    /// </summary>
    public abstract class AnagBase : IDisposable
    {
        /// <summary>
        /// In this class _TableName only serves as the default DataTable name and a schema hint,
        /// while every generated query reads from _ViewName.
        /// </summary>
        protected readonly string _TableName;
        protected readonly string _ViewName;
        /// <summary>
        /// Key columns applied to ItemList results when the caller passes none.
        /// </summary>
        protected String[] _ListPrimaryKey;
        protected readonly SqlServerRepository _MSSqlServer = new SqlServerRepository();
        protected SqlServerRepository.DBParams _DBParams;
        /// <summary>
        /// Opened once in the constructor and shared by every query on this instance until Dispose
        /// closes it.
        /// </summary>
        protected SqlConnection _DBConn;
        /// <summary>
        /// The full-row query is fixed at construction and reused by the GetItemsSQL overload that
        /// takes only a filter and a sort.
        /// </summary>
        private readonly string _strGetItemsSQL;
        /// <summary>
        /// Maps an output alias to the SQL expression that produces it; any entry switches every
        /// builder to the CTE form.
        /// </summary>
        internal Dictionary<string, string> _CustomFields;
        /// <summary>
        /// Join clauses are appended verbatim after the view name, and only in the CTE form, so
        /// they take effect only when custom fields exist.
        /// </summary>
        internal List<string> _SqlJoins;
        public DataTable ItemListSchema()
        {
            return _MSSqlServer.GetTableSchema(_ViewName, _DBConn, _TableName: _TableName);
        }
        /// <returns>Returns the fields resolved as custom field associations</returns>
        protected string[] GetFieldsResolved(string[] Fields = null)
        {
            // With no fields, every view column plus each custom field is returned: for view V and
            // {"Total": "X.Amt"} the result is ["V.*", "X.Amt AS Total"].
            if (Fields.IsNullOrEmpty())
            {
                List<string> list = new List<string>() { $"{_ViewName}.*" };
                if (_CustomFields != null && _CustomFields.Count > 0)
                    list.AddRange(_CustomFields.Select(cf => $"{cf.Value} AS {cf.Key}"));
                Fields = list.ToArray();
            }
            else
            {
                if (_CustomFields != null && _CustomFields.Count > 0)
                    Fields = Fields.Select(field => _CustomFields.ContainsKey(field) ? $"{_CustomFields[field]} AS {field}" : field).ToArray();
            }

            return Fields;
        }

        private string GetCountSQL(string Filter = null)
        {
            StringBuilder strbSQL;
            if (_CustomFields == null || _CustomFields.Count == 0)
            {
                strbSQL = new StringBuilder("SELECT COUNT(*) FROM " + _ViewName);
            }
            else
            {
                // COUNT runs over the CTE so that a filter can refer to custom-field aliases,
                // which a WHERE in the same SELECT could not see.
                strbSQL = new StringBuilder("WITH tmp AS (SELECT " + String.Join(", ", GetFieldsResolved(null)) + " FROM " + _ViewName);
                if (_SqlJoins != null && _SqlJoins.Count > 0)
                {
                    foreach (string strJoin in _SqlJoins)
                    {
                        strbSQL.Append(" " + strJoin);
                    }
                }
                strbSQL.Append(") SELECT COUNT(*) FROM tmp");
            }

            // Filter is raw SQL text appended after WHERE; in the CTE form it applies to tmp,
            // otherwise it applies to the view.
            if (!string.IsNullOrEmpty(Filter))
            {
                strbSQL.Append(" WHERE " + Filter);
            }

            return strbSQL.ToString();
        }

        private string GetItemListSQL(string[] Fields = null, string Filter = null, string Sort = null)
        {
            StringBuilder strbSQL;
            if (_CustomFields == null || _CustomFields.Count == 0)
            {
                strbSQL = new StringBuilder("SELECT " + String.Join(", ", GetFieldsResolved(Fields)) + " FROM " + _ViewName);
            }
            else
            {
                strbSQL = new StringBuilder("WITH tmp AS (SELECT " + String.Join(", ", GetFieldsResolved(Fields)) + " FROM " + _ViewName);
                if (_SqlJoins != null && _SqlJoins.Count > 0)
                {
                    foreach (string strJoin in _SqlJoins)
                    {
                        strbSQL.Append(" " + strJoin);
                    }
                }
                // Selecting * from tmp returns exactly the resolved columns, in their resolved
                // order.
                strbSQL.Append(") SELECT * FROM tmp");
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

        private string GetItemListSQL(string[] Fields, IListFilter Filter, IListSort Sort)
        {
            // Filter and sort objects are rendered through ToString, and a null object means the
            // clause is omitted.
            return GetItemListSQL(Fields, Filter?.ToString(), Sort?.ToString());
        }

        private string GetItemsSQL(string Filter = null, string Sort = null)
        {
            // Starts from the text built in the constructor, which already holds the custom-field
            // CTE when one is needed.
            StringBuilder strbSQL = new StringBuilder(_strGetItemsSQL);

            if (!String.IsNullOrEmpty(Filter))
            {
                strbSQL.Append(" WHERE " + Filter);
            }

            if (!String.IsNullOrEmpty(Sort))
            {
                strbSQL.Append(" ORDER BY " + Sort);
            }

            return strbSQL.ToString();
        }

        private string GetItemsSQL(IListFilter Filter = null, IListSort Sort = null)
        {
            return GetItemsSQL(Filter?.ToString(), Sort?.ToString());
        }

        /// <summary>
        /// Unlike the overload above, this builds the column list on each call from Fields instead
        /// of reusing _strGetItemsSQL.
        /// </summary>
        private string GetItemsSQL(string[] Fields, string Filter = null, string Sort = null)
        {
            StringBuilder strbSQL;
            if (_CustomFields == null || _CustomFields.Count == 0)
            {
                strbSQL = new StringBuilder("SELECT " + String.Join(", ", GetFieldsResolved(Fields)) + " FROM " + _ViewName);
            }
            else
            {
                strbSQL = new StringBuilder("WITH tmp AS (SELECT " + String.Join(", ", GetFieldsResolved(Fields)) + " FROM " + _ViewName);
                if (_SqlJoins != null && _SqlJoins.Count > 0)
                {
                    foreach (string strJoin in _SqlJoins)
                    {
                        strbSQL.Append(" " + strJoin);
                    }
                }
                strbSQL.Append(") SELECT * FROM tmp");
            }

            if (!String.IsNullOrEmpty(Filter))
            {
                strbSQL.Append(" WHERE " + Filter + " ");
            }

            if (!String.IsNullOrEmpty(Sort))
            {
                strbSQL.Append(" ORDER BY " + Sort + " ");
            }

            return strbSQL.ToString();
        }

        private string GetItemsSQL(string[] Fields, IListFilter Filter = null, IListSort Sort = null)
        {
            return GetItemsSQL(Fields, Filter?.ToString(), Sort?.ToString());
        }

        public DataTable ItemList(string[] Fields = null, string Filter = null, string Sort = null, String[] PrimaryKey = null, string DataTableName = null)
        {
            string SQL = GetItemListSQL(Fields, Filter, Sort);
            // A null or empty PrimaryKey falls back to _ListPrimaryKey, and a null DataTableName
            // falls back to _TableName.
            return _MSSqlServer.GetDataTable(SQL, _DBConn,
                                             PrimaryKey: PrimaryKey.IsNullOrEmpty() ? _ListPrimaryKey : PrimaryKey,
                                             MaxRecord: 0,
                                             DataTableName: DataTableName ?? _TableName);
        }

        public async Task<DataTable> ItemListAsync(string[] Fields = null, string Filter = null, string Sort = null, String[] PrimaryKey = null, string DataTableName = null)
        {
            string SQL = GetItemListSQL(Fields, Filter, Sort);
            return await _MSSqlServer.GetDataTableAsync(SQL, _DBConn,
                                                         PrimaryKey: PrimaryKey.IsNullOrEmpty() ? _ListPrimaryKey : PrimaryKey,
                                                         MaxRecord: 0,
                                                         DataTableName: DataTableName ?? _TableName);
        }

        public DataTable ItemList(string[] Fields, IListFilter Filter, IListSort Sort, String[] PrimaryKey = null, string DataTableName = null)
        {
            string SQL = GetItemListSQL(Fields, Filter, Sort);
            return _MSSqlServer.GetDataTable(SQL, _DBConn,
                                             PrimaryKey: PrimaryKey.IsNullOrEmpty() ? _ListPrimaryKey : PrimaryKey,
                                             MaxRecord: 0,
                                             DataTableName: DataTableName ?? _TableName);
        }

        public async Task<DataTable> ItemListAsync(string[] Fields = null, IListFilter Filter = null, IListSort Sort = null, String[] PrimaryKey = null, string DataTableName = null)
        {
            string SQL = GetItemListSQL(Fields, Filter, Sort);
            return await _MSSqlServer.GetDataTableAsync(sql: SQL,
                                                         dbConn: _DBConn,
                                                         PrimaryKey: PrimaryKey.IsNullOrEmpty() ? _ListPrimaryKey : PrimaryKey,
                                                         MaxRecord: 0,
                                                         DataTableName: DataTableName ?? _TableName);
        }

        public Hashtable HTItemList(string Key_TableFieldName, string Value_TableFieldName, string Filter = null)
        {
            // Both names go unquoted into the SELECT and are passed again to GetHashTable to pick
            // the key and value columns; the query reads the view without the CTE, so custom-field
            // aliases cannot be used here.
            string SQL = "SELECT " + Key_TableFieldName + ", " + Value_TableFieldName + " FROM " + _ViewName;
            if (!String.IsNullOrEmpty(Filter))
                SQL += " WHERE " + Filter;

            return _MSSqlServer.GetHashTable(SQL, Key_TableFieldName, Value_TableFieldName, _DBConn);
        }

        public virtual int Count(string Filter = null)
        {
            string SQL = GetCountSQL(Filter);
            // The cast unboxes the scalar and so requires a boxed int, which is what SQL Server's
            // COUNT(*) returns.
            return (int)_MSSqlServer.ExecuteScalar(SQL, this._DBConn);
        }

        public virtual int Count(IListFilter Filter)
        {
            return Count(Filter?.ToString());
        }

        public virtual async Task<int> CountAsync(IListFilter Filter)
        {
            string SQL = GetCountSQL(Filter?.ToString());
            object objResult = await _MSSqlServer.ExecuteScalarAsync(SQL, this._DBConn);
            return (int)objResult;
        }

        public virtual int GetPageCount(int MaxPageRows, string Filter = null)
        {
            int intReturn = 0;
            // Pages are the row count divided by MaxPageRows, rounded up: 25 rows at 10 per page
            // give 25 / 10 = 2, and the remainder of 5 adds a page, so the result is 3. Zero rows
            // give 0.
            int intTotRows = this.Count(Filter);

            if (intTotRows > 0)
            {
                // MaxPageRows must be non-zero; zero throws DivideByZeroException as soon as any
                // rows match.
                intReturn = intTotRows / MaxPageRows;
                if (intTotRows % MaxPageRows != 0)
                {
                    intReturn++;
                }

                if ((intReturn == 0) && (intTotRows != 0))
                    intReturn = 1;
            }

            return intReturn;
        }

        public virtual async Task<int> GetPageCountAsync(int MaxPageRows, IListFilter Filter = null)
        {
            int intReturn = 0;
            // Same rounding-up as GetPageCount, but the count comes from the filter object through
            // CountAsync.
            int intTotRows = await this.CountAsync(Filter);

            if (intTotRows > 0)
            {
                intReturn = intTotRows / MaxPageRows;
                if (intTotRows % MaxPageRows != 0)
                {
                    intReturn += 1;
                }

                if (intReturn == 0 && intTotRows != 0)
                    intReturn = 1;
            }

            return intReturn;
        }

        protected List<T> GetItems<T>(IListFilter Filter = null, IListSort Sort = null)
        {
            // buffered: true makes Dapper read all rows before returning, and columns are mapped
            // onto members of T by name.
            return this._DBConn.Query<T>(sql: GetItemsSQL(Filter, Sort), buffered: true).ToList();
        }

        protected async Task<List<T>> GetItemsAsync<T>(IListFilter Filter = null, IListSort Sort = null)
        {
            IEnumerable<T> listItems = await this._DBConn.QueryAsync<T>(sql: GetItemsSQL(Filter, Sort));
            return listItems.ToList();
        }

        protected async Task<List<object>> GetItemsAsync(string[] Fields, IListFilter Filter = null, IListSort Sort = null)
        {
            // Non-generic QueryAsync yields one Dapper dynamic row per record, exposed here as
            // object.
            IEnumerable<object> listItems = await this._DBConn.QueryAsync(sql: GetItemsSQL(Fields, Filter, Sort));
            return listItems.ToList();
        }

        public AnagBase(SqlServerRepository.DBParams DBParams,
                        string TableName, string ViewName,
                        String[] ListPrimaryKey,
                        Dictionary<string, string> CustomFields = null, List<string> sqlJoins = null)
        {
            _DBParams = DBParams;
            // The connection is opened first with the given timeouts, and the fields below must be
            // assigned before the SQL is built, because GetFieldsResolved reads _ViewName and
            // _CustomFields.
            this._DBConn = this._MSSqlServer.OpenDBConn(_DBParams,
                                           ConnectionTimeout: 400,
                                           CommandTimeout: 120);

            _TableName = TableName;
            _ViewName = ViewName;
            _ListPrimaryKey = ListPrimaryKey;
            _CustomFields = CustomFields;
            _SqlJoins = sqlJoins;

            StringBuilder strb;
            if (_CustomFields == null || _CustomFields.Count == 0)
            {
                // Without custom fields the default query is every view column, for example
                // "SELECT V.* FROM V".
                strb = new StringBuilder("SELECT " + _ViewName + ".* FROM " + _ViewName);
            }
            else
            {
                strb = new StringBuilder("WITH tmp AS (SELECT " + String.Join(", ", GetFieldsResolved(null)) + " FROM " + _ViewName);
                if (_SqlJoins != null && _SqlJoins.Count > 0)
                {
                    foreach (string strJoin in _SqlJoins)
                    {
                        strb.Append(" " + strJoin);
                    }
                }
                strb.Append(") SELECT * FROM tmp");
            }

            _strGetItemsSQL = strb.ToString();
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Close connection
                    if (this._DBConn != null && this._DBConn.State == ConnectionState.Open)
                    {
                        // Only a connection in the Open state is closed and disposed; in any other
                        // state it is left as it is, while disposedValue is still set.
                        this._DBConn.Close();
                        this._DBConn.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        bool disposedValue = false; // Per rilevare chiamate ridondanti

        /// <summary>
        /// The connection opened in the constructor stays open until this is called.
        /// </summary>
        public void Dispose()
        {
            // Non modificare questo codice. Inserire il codice di pulizia in Dispose(bool disposing) sopra.
            Dispose(true);
        }
        #endregion
    }
}
