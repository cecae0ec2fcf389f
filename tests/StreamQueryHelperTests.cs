/*
 * Runs the queries built by StreamQueryHelper and DataSyncClientThread against a seeded database.
 * The first test checks which SysLog rows each send query selects. The second checks that either
 * mark-as-read query sets SyncUpdateNum to 1 on the one row that matches the whole primary key,
 * and that a table without a key is refused.
 */
using System;
using System.Data;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataSyncClient;
using Xunit;

namespace DataSyncClient.Tests
{
	public class StreamQueryHelperTests
	{
		[Fact]
		public void SendQueriesPickUnsentRowsAndLockTransferOnlyBothRanges()
		{
			// Row 5 already has SyncUpdateNum 1, so both queries leave it out. Of the four unsent
			// rows, the SysLog query takes only codes 1001 and 3999 (IDs 2 and 4), while the plain
			// directory query takes all four.
			MPBaseMediator db = TestDb.Open(TestDb.Create(
				"insert into SysLog values (1, 1000, 'bound', 0); insert into SysLog values (2, 1001, 'cash', 0);" +
				"insert into SysLog values (3, 2500, 'other', 0); insert into SysLog values (4, 3999, 'doc', 0);" +
				"insert into SysLog values (5, 1500, 'sent', 1);"));

			DataTable locked = db.GetDir(StreamQueryHelper.GetSysLogToSendQuery(), 100);
			DataTable all = db.GetDir(StreamQueryHelper.GetDirToSendQuery("SysLog"), 100);
			db.Close();

			Assert.Equal(new object[] { 2, 4 }, Array.ConvertAll(locked.Select("", "LogID"), r => r["LogID"]));
			Assert.Equal(new object[] { 1, 2, 3, 4 }, Array.ConvertAll(all.Select("", "LogID"), r => r["LogID"]));
		}

		[Fact]
		public void MarkAsReadQueryMarksOneRowByItsWholeKey()
		{
			// Both builders go through the same checks, each on a fresh database created inside
			// the loop.
			foreach (Func<DataTable, PrepQuery> markAsRead in new Func<DataTable, PrepQuery>[] { StreamQueryHelper.GetMarkAsReadQuery, DataSyncClientThread.GetMarkAsReadQuery })
			{
				string path = TestDb.Create("create table Items (ID int, Shop int, SyncUpdateNum int, primary key (ID, Shop));" +
					"insert into Items values (1, 1, 0); insert into Items values (1, 2, 0); insert into Items values (2, 1, 0);");
				MPBaseMediator db = TestDb.Open(path);
				// Parameters are named after the key columns; ID 1 alone matches two rows, so the
				// update must also use Shop to touch only (1, 2).
				PrepQuery query = markAsRead(db.GetDirSchema("Items"));
				query.Parameters.SetValue("ID", 1);
				query.Parameters.SetValue("Shop", 2);
				db.ExecuteNonQuery(query);
				db.Close();

				Assert.Equal(1, TestDb.Query(path, "select * from Items where SyncUpdateNum=1 and ID=1 and Shop=2").Rows.Count);
				Assert.Equal(2, TestDb.Query(path, "select * from Items where SyncUpdateNum=0").Rows.Count);

				// A table with no primary key makes the builder throw MPException.
				DataTable noKey = new DataTable("Loose");
				noKey.Columns.Add("ID", typeof(int));
				Assert.Throws<MPException>(() => markAsRead(noKey));
			}
		}
	}
}
