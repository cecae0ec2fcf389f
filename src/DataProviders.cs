/*
 * The data provider contracts of the sync client: a prepared query with its parameters, and the
 * interfaces of a database, its command executer and its read and write streams. MPBaseMediator
 * (MPBaseMediator.cs) implements them all over SQLite; the data sync server serves the streams.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace QuaneRen.MP2003.DataProviders
{
	/// <summary>
	/// Текст SQL и его параметры; параметр пишется в тексте как ParamsPref и имя параметра.
	/// </summary>
	public class PrepQuery
	{
		public PrepQuery(string sql, QueryParamCollection parameters)
		{
			Sql = sql;
			Parameters = parameters;
		}

		public string Sql { get; private set; }
		public QueryParamCollection Parameters { get; private set; }
	}

	/// <summary>
	/// One parameter of a PrepQuery, bound to the column that its value is compared with or
	/// written to.
	/// </summary>
	public class QueryParam
	{
		public const string ParamsPref = "@";

		public QueryParam(string tableName, string columnName, string name) : this(tableName, columnName, name, null) {}

		public QueryParam(string tableName, string columnName, string name, object value)
		{
			TableName = tableName;
			ColumnName = columnName;
			Name = name;
			Value = value;
		}

		public string TableName { get; private set; }
		public string ColumnName { get; private set; }
		public string Name { get; private set; }
		public object Value { get; set; }
	}

	public class QueryParamCollection : List<QueryParam>
	{
		public void SetValue(string name, object value)
		{
			Find(p => p.Name == name).Value = value;
		}
	}

	public interface IMPDataBase
	{
		/// <summary>
		/// null opens the default database that the host sets.
		/// </summary>
		void Open(string dataBase, bool isExclusive, bool isReadOnly);
		void Close();
		/// <summary>
		/// Every table returned carries its primary key and the name of the table it was read from.
		/// </summary>
		DataTable GetDir(string dirName);
		DataTable GetDir(string dirName, string condWhere, string condOrder, string saleAreaID, bool markRecordsAsRead);
		DataTable GetDir(PrepQuery query, int maxRecCount);
		DataTable GetDirSchema(string dirName);
		/// <summary>
		/// Writes the added and changed rows over the stored rows of the same key; other stored
		/// rows stay.
		/// </summary>
		void UpdateDir(DataTable dir);
		void BeginTransaction();
		void EndTransaction(bool commit);
		bool InTransaction();
	}

	public interface IMPDbCommandExecuter
	{
		DataTable GetDir(string sql);
		int ExecuteNonQuery(PrepQuery query);
	}

	public interface IMPDataBaseReadStream
	{
		void FinishReading();
	}

	/// <summary>
	/// A read stream opened on a directory and read in packets.
	/// </summary>
	public interface IMPDataBaseReadStreamEx : IMPDataBaseReadStream
	{
		/// <summary>
		/// Returns the schema of the rows that the stream will give.
		/// </summary>
		DataTable OpenReadStream(string dirName, string condWhere, string condOrder, string saleAreaID, bool markRecordsAsRead);
		DataTable ReadRecords(int maxRecCount, out bool isEof);
		/// <summary>
		/// The last packet of ReadRecords again, with its eof.
		/// </summary>
		DataTable GetLastRecords(out bool isEof);
	}

	public interface IMPDataBaseWriteStream
	{
		/// <summary>
		/// The schema names the table that the stream writes to.
		/// </summary>
		void OpenWriteStream(DataTable tableSchema);
		int WriteRecords(DataTable tableSource);
		/// <summary>
		/// Writes each row over the stored row of the same key, keeping the stored value of every
		/// field that is a key of ignoredFields; returns the number of rows written.
		/// </summary>
		int WriteRecords(DataTable tableSource, Hashtable ignoredFields);
		void FinishWriting();
	}
}
