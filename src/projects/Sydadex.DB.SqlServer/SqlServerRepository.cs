/*
 * Runs SQL text, passed as given, on a connection the caller opens through OpenDBConn and owns.
 * OpenDBConn also stores a command timeout that NewCommand applies to every later command unless a
 * call passes its own. The instance keeps one timeout, so opening another connection with a
 * different value changes it for all later commands. Results come back as a DataTable (built by
 * LoadDataTable), a Hashtable, a scalar (optionally converted to T), an open reader or an
 * affected-row count, with async twins. Every method disposes its command except the reader
 * methods, which leave the reader to the caller.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Sydadex.DB.SqlServer
{
	/// <summary>Plain text commands on a SQL Server connection (no parameters, no transactions).</summary>
	public class SqlServerRepository
	{
		/// <summary>What a connection needs: Server is "host" or "host,port"; SQL login.</summary>
		public class DBParams
		{
			public string Server { get; set; }
			public string Database { get; set; }
			public string User { get; set; }
			public string Password { get; set; }
		}

		/// <summary>
		/// Used by commands created before any OpenDBConn call.
		/// </summary>
		private int _CommandTimeout = 30;

		public SqlConnection OpenDBConn(DBParams DBParams, short ConnectionTimeout = 15, short CommandTimeout = 30)
		{
			// A null Database, User or Password becomes an empty string; Server is used as given.
			SqlConnectionStringBuilder csbConn = new SqlConnectionStringBuilder
			{
				DataSource = DBParams.Server,
				InitialCatalog = DBParams.Database ?? string.Empty,
				UserID = DBParams.User ?? string.Empty,
				Password = DBParams.Password ?? string.Empty,
				ConnectTimeout = ConnectionTimeout
			};
			// This overwrites the value for every later command on this instance, not just on this
			// connection.
			_CommandTimeout = CommandTimeout;

			SqlConnection dbConn = new SqlConnection(csbConn.ConnectionString);
			// The caller owns the opened connection and must dispose it.
			dbConn.Open();
			return dbConn;
		}

		private SqlCommand NewCommand(string sql, SqlConnection dbConn, int Timeout = -1)
		{
			// Any negative Timeout (the default is -1) falls back to the stored value; with 30
			// stored, -1 gives 30 and 60 gives 60. A Timeout of 0 is passed through, which for
			// SqlCommand means no limit.
			return new SqlCommand(sql, dbConn) { CommandTimeout = Timeout < 0 ? _CommandTimeout : Timeout };
		}

		/// <returns>The rows of the reader (at most MaxRecord, 0 = all) in a DataTable named DataTableName, its PrimaryKey set from the given columns</returns>
		private static DataTable LoadDataTable(SqlDataReader dr, string[] PrimaryKey, int MaxRecord, string DataTableName)
		{
			DataTable dtReturn = new DataTable(DataTableName ?? string.Empty);
			// The columns take their names and types from the reader's result schema.
			for (int intIndex = 0; intIndex < dr.FieldCount; intIndex++)
				dtReturn.Columns.Add(dr.GetName(intIndex), dr.GetFieldType(intIndex));

			// One buffer serves all rows because each Rows.Add builds a new row from the current
			// values.
			object[] objValues = new object[dr.FieldCount];
			// The limit is checked before Read, so no extra row is consumed. With MaxRecord 2, the
			// loop stops after two rows; 0 or a negative value reads every row.
			while ((MaxRecord <= 0 || dtReturn.Rows.Count < MaxRecord) && dr.Read())
			{
				dr.GetValues(objValues);
				dtReturn.Rows.Add(objValues);
			}

			if (PrimaryKey != null && PrimaryKey.Length > 0)
				dtReturn.PrimaryKey = PrimaryKey.Select(strColumn => dtReturn.Columns[strColumn]).ToArray();

			return dtReturn;
		}

		public DataTable GetDataTable(string sql, SqlConnection dbConn, string[] PrimaryKey = null, int MaxRecord = 0, string DataTableName = null)
		{
			// The command and reader are disposed only after the table is filled, and the table
			// does not depend on them.
			using (SqlCommand cmd = NewCommand(sql, dbConn))
			using (SqlDataReader dr = cmd.ExecuteReader())
			{
				return LoadDataTable(dr, PrimaryKey, MaxRecord, DataTableName);
			}
		}

		public async Task<DataTable> GetDataTableAsync(string sql, SqlConnection dbConn, string[] PrimaryKey = null, int MaxRecord = 0, string DataTableName = null)
		{
			using (SqlCommand cmd = NewCommand(sql, dbConn))
			using (SqlDataReader dr = await cmd.ExecuteReaderAsync())
			{
				// Only obtaining the reader is awaited; reading the rows runs synchronously.
				return LoadDataTable(dr, PrimaryKey, MaxRecord, DataTableName);
			}
		}

		/// <returns>The columns of the view, with no rows</returns>
		public DataTable GetTableSchema(string ViewName, SqlConnection dbConn, string _TableName = null)
		{
			// WHERE 1 = 0 returns no rows but still gives the columns' names and types. ViewName
			// is joined into the SQL as given.
			return GetDataTable("SELECT * FROM " + ViewName + " WHERE 1 = 0", dbConn, DataTableName: _TableName);
		}

		public Hashtable GetHashTable(string sql, string KeyField, string ValueField, SqlConnection dbConn)
		{
			Hashtable htReturn = new Hashtable();
			using (SqlCommand cmd = NewCommand(sql, dbConn))
			using (SqlDataReader dr = cmd.ExecuteReader())
			{
				// When key values repeat, the later row's value replaces the earlier one.
				while (dr.Read())
					htReturn[dr[KeyField]] = dr[ValueField];
			}
			return htReturn;
		}

		public object ExecuteScalar(string sql, SqlConnection dbConn)
		{
			using (SqlCommand cmd = NewCommand(sql, dbConn))
			{
				return cmd.ExecuteScalar();
			}
		}

		public async Task<object> ExecuteScalarAsync(string sql, SqlConnection dbConn)
		{
			using (SqlCommand cmd = NewCommand(sql, dbConn))
			{
				return await cmd.ExecuteScalarAsync();
			}
		}

		private static T ConvertScalar<T>(object Value, T DefaultValue)
		{
			// For example, an int 5 with T long gives 5L, while no row (null) or a SQL NULL
			// (DBNull) gives DefaultValue.
			return (Value == null || Value is DBNull) ? DefaultValue : (T)Convert.ChangeType(Value, typeof(T));
		}

		/// <returns>The value as T, or DefaultValue when there is no row or it is NULL</returns>
		public T ExecuteScalar<T>(string sql, SqlConnection dbConn, T DefaultValue = default)
		{
			return ConvertScalar(ExecuteScalar(sql, dbConn), DefaultValue);
		}

		public async Task<T> ExecuteScalarAsync<T>(string sql, SqlConnection dbConn, T DefaultValue = default)
		{
			return ConvertScalar(await ExecuteScalarAsync(sql, dbConn), DefaultValue);
		}

		public SqlDataReader ExecuteReader(string sql, SqlConnection dbConn, CommandBehavior Behavior, int Timeout)
		{
			// The command is not disposed and the reader is returned open, so the caller must
			// close it. CommandBehavior.CloseConnection would also close the connection along with
			// it.
			return NewCommand(sql, dbConn, Timeout).ExecuteReader(Behavior);
		}

		public async Task<SqlDataReader> ExecuteReaderAsync(string sql, SqlConnection dbConn, CommandBehavior Behavior, int Timeout)
		{
			return await NewCommand(sql, dbConn, Timeout).ExecuteReaderAsync(Behavior);
		}

		/// <summary>
		/// A negative Timeout still uses the stored value.
		/// </summary>
		public int ExecuteNonQuery(string sql, SqlConnection dbConn, int Timeout)
		{
			using (SqlCommand cmd = NewCommand(sql, dbConn, Timeout))
			{
				return cmd.ExecuteNonQuery();
			}
		}

		public async Task<int> ExecuteNonQueryAsync(string sql, SqlConnection dbConn, int Timeout)
		{
			using (SqlCommand cmd = NewCommand(sql, dbConn, Timeout))
			{
				return await cmd.ExecuteNonQueryAsync();
			}
		}
	}
}
