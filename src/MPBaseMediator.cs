/*
 * The local database of the sync client over SQLite (Mono.Data.Sqlite). One object is the database,
 * its command executer and its read and write streams, all on one connection. Tables come back with
 * their primary key; rows are written over the stored row of the same key. Errors of SQLite are
 * raised as MPDbException, the local database failure that the sync cycle handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using QuaneRen.MP2003.Globals;

namespace QuaneRen.MP2003.DataProviders
{
	/// <summary>
	/// Локальная СУБД клиента синхронизации.
	/// </summary>
	public class MPBaseMediator : IMPDataBase, IMPDbCommandExecuter, IMPDataBaseReadStreamEx, IMPDataBaseWriteStream
	{
		/// <summary>
		/// The database file that Open(null, ...) opens, set by the host.
		/// </summary>
		public static string DefaultDataBase;

		private SqliteConnection connection;
		private SqliteTransaction transaction;

		/// <summary>
		/// The rows of the open read stream, the position of the next packet, and the last packet
		/// given with its eof.
		/// </summary>
		private DataTable readSource;
		private int readPosition;
		private DataTable lastRecords;
		private bool lastEof;
		/// <summary>
		/// The table that the open write stream writes to.
		/// </summary>
		private string writeTable;

		/// <summary>
		/// SQLite needs neither flag: a file is opened by one connection per object.
		/// </summary>
		public void Open(string dataBase, bool isExclusive, bool isReadOnly)
		{
			connection = new SqliteConnection("Data Source=" + (dataBase ?? DefaultDataBase));
			try
			{
				connection.Open();
			}
			catch (SqliteException err)
			{
				throw new MPDbException(err.Message);
			}
		}

		public void Close()
		{
			if (InTransaction())
				EndTransaction(false);
			connection.Close();
		}

		public DataTable GetDir(string dirName)
		{
			return GetDir(dirName, null, null, null, false);
		}

		/// <summary>
		/// Every stored row is visible to every sales area and no row is marked as read, so
		/// saleAreaID and markRecordsAsRead select nothing here.
		/// </summary>
		public DataTable GetDir(string dirName, string condWhere, string condOrder, string saleAreaID, bool markRecordsAsRead)
		{
			string sql = "select * from " + dirName;
			if (!string.IsNullOrEmpty(condWhere))
				sql += " where " + condWhere;
			if (!string.IsNullOrEmpty(condOrder))
				sql += " order by " + condOrder;
			DataTable dir = Fill(CreateCommand(sql, null), 0);
			dir.TableName = dirName;
			return dir;
		}

		/// <summary>
		/// At most maxRecCount rows, the first ones that the query gives.
		/// </summary>
		public DataTable GetDir(PrepQuery query, int maxRecCount)
		{
			return Fill(CreateCommand(query.Sql, query.Parameters), maxRecCount);
		}

		public DataTable GetDirSchema(string dirName)
		{
			return GetDir(dirName, "0=1", null, null, false);
		}

		DataTable IMPDbCommandExecuter.GetDir(string sql)
		{
			return Fill(CreateCommand(sql, null), 0);
		}

		public int ExecuteNonQuery(PrepQuery query)
		{
			using (SqliteCommand cmd = CreateCommand(query.Sql, query.Parameters))
			{
				try
				{
					return cmd.ExecuteNonQuery();
				}
				catch (SqliteException err)
				{
					throw new MPDbException(err.Message);
				}
			}
		}

		public void UpdateDir(DataTable dir)
		{
			WriteRows(dir.TableName, dir.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent), null);
		}

		public void BeginTransaction()
		{
			transaction = connection.BeginTransaction();
		}

		public void EndTransaction(bool commit)
		{
			if (commit)
				transaction.Commit();
			else
				transaction.Rollback();
			transaction = null;
		}

		public bool InTransaction()
		{
			return transaction != null;
		}

		#region Read stream

		public DataTable OpenReadStream(string dirName, string condWhere, string condOrder, string saleAreaID, bool markRecordsAsRead)
		{
			readSource = GetDir(dirName, condWhere, condOrder, saleAreaID, markRecordsAsRead);
			readPosition = 0;
			return readSource.Clone();
		}

		/// <summary>
		/// Eof is set with the packet that holds the last row, or with an empty packet when no
		/// row is left.
		/// </summary>
		public DataTable ReadRecords(int maxRecCount, out bool isEof)
		{
			lastRecords = readSource.Clone();
			for (; readPosition < readSource.Rows.Count && lastRecords.Rows.Count < maxRecCount; readPosition++)
				lastRecords.ImportRow(readSource.Rows[readPosition]);
			isEof = lastEof = readPosition == readSource.Rows.Count;
			return lastRecords;
		}

		public DataTable GetLastRecords(out bool isEof)
		{
			isEof = lastEof;
			return lastRecords;
		}

		public void FinishReading()
		{
			readSource = null;
			lastRecords = null;
		}

		#endregion Read stream

		#region Write stream

		public void OpenWriteStream(DataTable tableSchema)
		{
			writeTable = tableSchema.TableName;
		}

		public int WriteRecords(DataTable tableSource)
		{
			return WriteRecords(tableSource, null);
		}

		public int WriteRecords(DataTable tableSource, Hashtable ignoredFields)
		{
			return WriteRows(writeTable, tableSource.Select(), ignoredFields);
		}

		public void FinishWriting()
		{
			writeTable = null;
		}

		#endregion Write stream

		/// <summary>
		/// Inserts each row, or on a key already stored updates every other field that is not
		/// ignored; a row whose fields are all key or ignored leaves the stored row as it is.
		/// </summary>
		private int WriteRows(string tableName, DataRow[] rows, Hashtable ignoredFields)
		{
			if (rows.Length == 0)
				return 0;

			DataColumn[] key = GetDirSchema(tableName).PrimaryKey;
			QueryParamCollection par = new QueryParamCollection();
			List<string> names = new List<string>(), keyNames = new List<string>(), sets = new List<string>();
			foreach (DataColumn col in rows[0].Table.Columns)
			{
				par.Add(new QueryParam(tableName, col.ColumnName, col.ColumnName));
				names.Add(col.ColumnName);
				if (Array.Exists(key, k => string.Compare(k.ColumnName, col.ColumnName, true) == 0))
					keyNames.Add(col.ColumnName);
				else if (ignoredFields == null || !ignoredFields.ContainsKey(col.ColumnName))
					sets.Add(string.Format("{0}=excluded.{0}", col.ColumnName));
			}
			PrepQuery query = new PrepQuery(string.Format("insert into {0} ({1}) values ({2}{3}) on conflict ({4}) do {5}",
				tableName, string.Join(",", names), QueryParam.ParamsPref, string.Join("," + QueryParam.ParamsPref, names),
				string.Join(",", keyNames), sets.Count > 0 ? "update set " + string.Join(",", sets) : "nothing"), par);

			foreach (DataRow row in rows)
			{
				foreach (QueryParam param in par)
					param.Value = row[param.ColumnName];
				ExecuteNonQuery(query);
			}
			return rows.Length;
		}

		private SqliteCommand CreateCommand(string sql, QueryParamCollection parameters)
		{
			SqliteCommand cmd = new SqliteCommand(sql, connection, transaction);
			if (parameters != null)
				foreach (QueryParam param in parameters)
					cmd.Parameters.AddWithValue(QueryParam.ParamsPref + param.Name, param.Value ?? DBNull.Value);
			return cmd;
		}

		/// <summary>
		/// Fills a table with the primary key of the queried table, then disposes the command;
		/// maxRecCount 0 reads every row. The provider types a column declared REAL as float, so
		/// such a column is read as the double that SQLite stores.
		/// </summary>
		private static DataTable Fill(SqliteCommand cmd, int maxRecCount)
		{
			DataTable result = new DataTable();
			using (cmd)
			using (SqliteDataAdapter adapter = new SqliteDataAdapter(cmd))
			{
				try
				{
					adapter.FillSchema(result, SchemaType.Source);
					foreach (DataColumn col in result.Columns)
						if (col.DataType == typeof(float))
							col.DataType = typeof(double);
					using (SqliteDataReader reader = cmd.ExecuteReader())
						for (int count = 0; (maxRecCount == 0 || count < maxRecCount) && reader.Read(); count++)
						{
							object[] values = new object[reader.FieldCount];
							for (int i = 0; i < values.Length; i++)
							{
								// As in the adapter's fill, a column of no declared type takes the first row's type.
								if (count == 0 && result.Columns[i].DataType == typeof(object))
									result.Columns[i].DataType = reader.GetFieldType(i);
								values[i] = reader.GetFieldType(i) == typeof(float) && !reader.IsDBNull(i) ? reader.GetDouble(i) : reader.GetValue(i);
							}
							result.LoadDataRow(values, true);
						}
				}
				catch (SqliteException err)
				{
					throw new MPDbException(err.Message);
				}
			}
			return result;
		}
	}
}
