/*
 * Tests MPBaseMediator on its own, each test against a fresh SQLite database built by TestDb. The
 * tests cover merging a settings table, writing a packet that has ignored fields, a parameterised
 * query capped by a row count, paged read streams and a rolled-back transaction. Each test closes
 * the mediator before its assertions run. The stored result is checked through a new GetDir call
 * or through TestDb.Query.
 */
using System.Collections;
using System.Data;
using QuaneRen.MP2003.DataProviders;
using Xunit;

namespace DataSyncClient.Tests
{
	public class MPBaseMediatorTests
	{
		/// <summary>
		/// Three rows for shop 1 under a two-column key, so any write or Find has to match ID and
		/// Shop together; every row starts with SyncUpdateNum 0.
		/// </summary>
		const string Items = "create table Items (ID int, Shop int, Name text, Price real, SyncUpdateNum int, primary key (ID, Shop));" +
			"insert into Items values (1, 1, 'tea', 10, 0); insert into Items values (2, 1, 'cake', 20, 0); insert into Items values (3, 1, 'milk', 30, 0);";

		[Fact]
		public void UpdateDirWritesOverSameKeyAndKeepsOtherRows()
		{
			// TimeDelta exists only in the stored table and PingTime is in both, so the merged
			// table has 3 rows: TimeDelta unchanged, PingTime replaced by 2, and DataQuant added.
			string path = TestDb.Create("insert into DataSyncConfig values ('TimeDelta', '5'); insert into DataSyncConfig values ('PingTime', '1');");
			MPBaseMediator db = TestDb.Open(path);
			DataTable config = db.GetDir("DataSyncConfig");
			// The fetched copy is emptied, so UpdateDir receives only the two new rows; TimeDelta
			// survives, which shows the stored rows are merged by Name and not replaced as a
			// whole.
			config.Rows.Clear();
			config.Rows.Add("PingTime", "2");
			config.Rows.Add("DataQuant", "3");
			db.UpdateDir(config);

			DataTable stored = db.GetDir("DataSyncConfig");
			db.Close();
			Assert.Equal(3, stored.Rows.Count);
			Assert.Equal("5", stored.Rows.Find("TimeDelta")["Value"]);
			Assert.Equal("2", stored.Rows.Find("PingTime")["Value"]);
			Assert.Equal("3", stored.Rows.Find("DataQuant")["Value"]);
		}

		[Fact]
		public void WriteRecordsKeepsIgnoredFieldsAndCountsRows()
		{
			string path = TestDb.Create(Items);
			MPBaseMediator db = TestDb.Open(path);
			// Fetches IDs 1 and 2 only; after the new row 4 is added the packet holds 3 rows,
			// which is the count WriteRecords must report.
			DataTable packet = db.GetDir("Items", "ID<3", "ID", "", false);
			foreach (DataRow row in packet.Rows)
			{
				row["Name"] = "new";
				row["Price"] = 99;
			}
			packet.Rows.Add(4, 1, "juice", 99.9, 5);

			// The write stream is opened with the packet's columns only, since DataTable.Clone
			// copies the schema without rows.
			db.OpenWriteStream(packet.Clone());
			// Price is passed as an ignored field, so rows 1 and 2 take the new Name but keep
			// their stored prices (10, not 99), while the inserted row 4 still gets its own 99.9.
			Assert.Equal(3, db.WriteRecords(packet, new Hashtable { { "Price", null } }));
			db.FinishWriting();

			DataTable stored = db.GetDir("Items", null, "ID", "", false);
			db.Close();
			Assert.Equal(new object[] { 1, 1, "new", 10d, 0 }, stored.Rows[0].ItemArray);
			// Row 3 was not in the packet and is left as it was.
			Assert.Equal(new object[] { 3, 1, "milk", 30d, 0 }, stored.Rows[2].ItemArray);
			Assert.Equal(new object[] { 4, 1, "juice", 99.9, 5 }, stored.Rows[3].ItemArray);
		}

		[Fact]
		public void GetDirByQueryReturnsAtMostMaxRowsWithPrimaryKey()
		{
			MPBaseMediator db = TestDb.Open(TestDb.Create(Items));
			QueryParamCollection par = new QueryParamCollection();
			par.Add(new QueryParam("Items", "Shop", "Shop", 1));
			// The cap of 2 cuts the 3 shop-1 rows to 2, and the result still carries the table's
			// primary key columns in their order (ID, then Shop).
			DataTable dir = db.GetDir(new PrepQuery("select * from Items where Shop=@Shop", par), 2);
			db.Close();

			Assert.Equal(2, dir.Rows.Count);
			Assert.Equal(new[] { "ID", "Shop" }, System.Array.ConvertAll(dir.PrimaryKey, c => c.ColumnName));
		}

		[Fact]
		public void ReadStreamPagesWithEofAndRepeatsLastPacket()
		{
			MPBaseMediator db = TestDb.Open(TestDb.Create(Items));
			bool eof;
			// Opening the stream returns no rows; the rows come only from ReadRecords.
			Assert.Equal(0, db.OpenReadStream("Items", "Shop=1", "ID", "", false).Rows.Count);

			// The first read takes 2 of the 3 rows without reaching the end; the second read gets
			// only the remaining ID 3 and sets eof.
			Assert.Equal(2, db.ReadRecords(2, out eof).Rows.Count);
			Assert.False(eof);
			DataTable last = db.ReadRecords(2, out eof);
			Assert.Equal(3, last.Rows[0]["ID"]);
			Assert.True(eof);
			// GetLastRecords returns the very same table object as the last read, and eof is still
			// set.
			Assert.Same(last, db.GetLastRecords(out eof));
			Assert.True(eof);

			// Reopening the stream starts again from the first row, and a read of 3 reaches the
			// end in one call.
			db.OpenReadStream("Items", "Shop=1", "ID", "", false);
			db.ReadRecords(3, out eof);
			Assert.True(eof);
			db.Close();
		}

		[Fact]
		public void RolledBackTransactionLeavesNoRow()
		{
			string path = TestDb.Create();
			MPBaseMediator db = TestDb.Open(path);
			// The insert runs inside the transaction and EndTransaction(false) rolls it back, so a
			// separate query on the closed file finds ClientInfo empty.
			db.BeginTransaction();
			Assert.True(db.InTransaction());
			db.ExecuteNonQuery(new PrepQuery("insert into ClientInfo values ('Locked', '1')", new QueryParamCollection()));
			db.EndTransaction(false);
			Assert.False(db.InTransaction());
			db.Close();

			Assert.Equal(0, TestDb.Query(path, "select * from ClientInfo").Rows.Count);
		}
	}
}
