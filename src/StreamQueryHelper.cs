/*
 * Builds PrepQuery objects for sending data. Two select queries pick rows whose update number
 * field is 0, that is, not yet sent. A third, an update query, sets that field to 1 for a single
 * row identified by its primary key. Table and column names are written straight into the SQL
 * text; only key values go through parameters.
 */
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.DataProviders;

namespace QuaneRen.MP2003.SyncService.DataSyncClient
{
	/// <summary>
	/// Генератор запросов для рассылки сообщений журнала
	/// </summary>
	internal class StreamQueryHelper
	{
		/// <summary>
		/// Возвращает запрос для выборки полей из таблицы журнале, которые 
		/// подлежат рассылке на отрисовку.
		/// </summary>
		/// <returns></returns>
		public static PrepQuery GetSysLogToSendQuery()
		{
			// The parameter list stays empty because every value in this query is a constant
			// written into the SQL text.
			QueryParamCollection paramList = new QueryParamCollection();

			// Picks unsent log rows whose event code lies strictly inside the cash desk range or
			// the document processing range, so the bounds are excluded. For bounds 100 and 200,
			// codes 101 to 199 match. "and" binds tighter than "or", so the brackets join the two
			// ranges.
			string sql = string.Format("select * from {0} where {1}=0 and ({2}>{3} and {2}<{4} or {2}>{5} and {2}<{6})",
				SyncConst.SysLog.TableName,
				SyncConst.UpdateNumField, 
				SyncConst.SysLog.EventCode,
				(int)LogEventCodes.CashDesk.CashDeskMin,
				(int)LogEventCodes.CashDesk.CashDeskMax,
				(int)LogEventCodes.DocManager.ProcessingMin,
				(int)LogEventCodes.DocManager.ProcessingMax);
			return new PrepQuery(sql, paramList);
		}

		/// <summary>
		/// Возвразает запрос для выборки всех полей таблицы, подлежащих к загрузке на сервер
		/// приоритетной загрузки (дирректории задержки рассылки, документы)
		/// </summary>
		/// <param name="dirName">Имя таблицы</param>
		/// <returns></returns>
		public static PrepQuery GetDirToSendQuery(string dirName)
		{
			QueryParamCollection paramList = new QueryParamCollection();
			// dirName goes into the SQL as the table name; every column of every unsent row is
			// returned.
			string sql = string.Format("select * from {0} where {1}=0",
				dirName,
				SyncConst.UpdateNumField);
			return new PrepQuery(sql, paramList);
		}

        public static PrepQuery GetMarkAsReadQuery(System.Data.DataTable dirSchema)
        {
            // A table without a primary key cannot name a single row, so it is rejected instead of
            // producing an update with an empty where clause.
            if (dirSchema.PrimaryKey.Length == 0)
			{
				throw new MPException(string.Format(CultureStrings.PrimaryKeysListIsEmpty, dirSchema.TableName));
			}

			QueryParamCollection paramList = new QueryParamCollection();

			string sql = string.Format("update {0} set {1}=1 where ", dirSchema.TableName, SyncConst.UpdateNumField);
			// For key columns A and B of table T this gives "update T set <field>=1 where
			// A=<prefix>A and B=<prefix>B", with the prefix taken from QueryParam.ParamsPref. Each
			// key column adds one parameter, in key order.
			for (int i = 0; i < dirSchema.PrimaryKey.Length; i++)
			{
				System.Data.DataColumn col = dirSchema.PrimaryKey[i];
				sql += string.Format("{1}={0}{1}", QueryParam.ParamsPref, col.ColumnName);
				paramList.Add(new QueryParam(dirSchema.TableName, col.ColumnName, col.ColumnName));
				if (i < dirSchema.PrimaryKey.Length - 1)
				{
					sql += " and ";
				}
			}
			return new PrepQuery(sql, paramList);
		}
    }
}
