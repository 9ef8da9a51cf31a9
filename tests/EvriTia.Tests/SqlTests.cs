using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyveNor.Data;
using EvriTia.Web;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using SqlServerStandIn;
using Xunit;

namespace EvriTia.Tests
{
    /// <summary>
    /// Maps to tblSlots keyed by ID; used to check that a TimeSpan survives a time(7) column.
    /// </summary>
    public class Slot : clsTable<Slot>
    {
        public string _TableName { get; } = "tblSlots";
        public string _TableKey { get; } = "ID";
        public int ID { get; set; }
        public TimeSpan Length { get; set; }
    }

    /// <summary>Each test gets the SQL Server stand-in on a free port with a fresh database, tables and a procedure.</summary>
    public class SqlTests : IDisposable
    {
        readonly TdsServer server;
        readonly clsSqlInterface sql;
        readonly string connectionString;

        public SqlTests()
        {
            // Port 0 picks a free port, and the server keeps its data in a new temp file.
            server = new TdsServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            server.Start();
            connectionString = "Server=127.0.0.1," + server.Port + ";Database=test;User Id=sa;Password=x;Encrypt=false";
            // Calls made without an interface argument, such as Add() below, find their connection
            // through this key.
            ConfigurationHelper.Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { "ConnectionStrings:ConnectionString", connectionString } }).Build();
            sql = new clsSqlInterface(connectionString);
            const string columns = "ID int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50), Amount float, Active bit, State nchar(1), Created datetime";
            sql.Generic_DsRead("CREATE TABLE tblItems (" + columns + ")");
            // Same columns as tblItems but without identity or primary key, plus ArchivingDate, so
            // several archived copies of one ID can coexist.
            sql.Generic_DsRead("CREATE TABLE tblVersionsItems (" + columns.Replace(" IDENTITY(1,1) PRIMARY KEY", "") + ", ArchivingDate datetime)");
            sql.Generic_DsRead("CREATE TABLE tblBulk (Number int, Text nvarchar(50), Moment datetime, Flag bit, Note nvarchar(max))");
            // Sets @Total to the count of matching rows and returns those rows ordered by ID.
            sql.Generic_DsRead("CREATE PROCEDURE spItems @MinAmount float, @Total int OUTPUT AS\nSELECT @Total = COUNT(*) FROM tblItems WHERE Amount >= @MinAmount;\nSELECT * FROM tblItems WHERE Amount >= @MinAmount ORDER BY ID");
        }

        public void Dispose()
        {
            // Closes pooled client connections before the server stops.
            SqlConnection.ClearAllPools();
            server.Dispose();
        }

        static Item NewItem(string name, double amount)
        {
            // A fixed Created value lets tests compare dates exactly.
            return new Item { Name = name, Amount = amount, Active = true, State = ItemState.Open, Created = new DateTime(2020, 1, 2, 3, 4, 5) };
        }

        List<Item> AllItems()
        {
            // MinAmount -1 matches every row with a non-negative Amount, returned in ID order.
            return Item.GetMultipleItems("spItems", new Hashtable { { "MinAmount", -1.0 } }, sql).Cast<Item>().ToList();
        }

        [Fact]
        public void clsSqlInterface_DsReadAndExecute()
        {
            // A PK_ID key in HashOut receives the new identity value: 1, then 2.
            var HashOut = new Hashtable { { "PK_ID", 0 } };
            sql.Generic_Execute("INSERT INTO tblItems (Name, Amount) VALUES (@Name, @Amount)", new Hashtable { { "Name", "a" }, { "Amount", 5.0 } }, ref HashOut);
            Assert.Equal(1, HashOut["PK_ID"]);
            // HashIn may be null when the text has no parameters.
            sql.Generic_Execute("INSERT INTO tblItems (Name, Amount) VALUES (N'b', 1)", null, ref HashOut);
            Assert.Equal(2, HashOut["PK_ID"]);

            // A ROWCOUNT key receives the number of affected rows, both rows here.
            HashOut = new Hashtable { { "ROWCOUNT", 0 } };
            sql.Generic_Execute("UPDATE tblItems SET Active = 1", null, ref HashOut);
            Assert.Equal(2, HashOut["ROWCOUNT"]);

            // Output keys are named without @; only 'a' (5.0) meets MinAmount 2, so Total is 1 and
            // one row comes back.
            HashOut = new Hashtable { { "Total", 0 } };
            var ds = sql.Generic_DsRead("spItems", new Hashtable { { "MinAmount", 2.0 } }, ref HashOut);
            Assert.Equal(1, HashOut["Total"]);
            Assert.Equal("a", ds.Tables[0].Rows.Cast<DataRow>().Single()["Name"]);
            // DateTime.MinValue is sent as NULL and reads back as DBNull.
            var values = sql.Generic_DsRead("SELECT @Title AS t, @When AS w", new Hashtable { { "Title", "May 1968" }, { "When", DateTime.MinValue } }, CommandType.Text).Tables[0].Rows[0];
            Assert.Equal(new object[] { "May 1968", DBNull.Value }, values.ItemArray);
            // bit columns read back as bool.
            Assert.Equal(typeof(bool), sql.Generic_DsRead("SELECT TOP 1 Active FROM tblItems").Tables[0].Columns["Active"].DataType);

            // A schema-qualified procedure with a local variable and NOCOUNT still returns both
            // its output value and its result set.
            sql.Generic_DsRead("CREATE PROCEDURE dbo.spCount @Name nvarchar(50), @Items int OUTPUT AS BEGIN SET NOCOUNT ON; DECLARE @n int; SET @n = (SELECT COUNT(*) FROM tblItems WHERE Name = @Name); SET @Items = ISNULL(@n, 0); SELECT Amount FROM tblItems WHERE Name = @Name; END", null, CommandType.Text);
            HashOut = new Hashtable { { "Items", 0 } };
            ds = sql.Generic_DsRead("dbo.spCount", new Hashtable { { "Name", "a" } }, ref HashOut);
            Assert.Equal(1, HashOut["Items"]);
            Assert.Equal(5.0, ds.Tables[0].Rows[0]["Amount"]);

            // A failing query rethrows the SqlException and also sends an error mail that names
            // the missing table.
            using (var smtp = EvriTiaTests.StartSmtp())
            {
                Assert.Throws<SqlException>(() => sql.Generic_DsRead("SELECT * FROM tblMissing"));
                Assert.Contains("tblMissing", EvriTiaTests.WaitForMail(smtp).MessageParts[0].BodyData);
            }
        }

        [Fact]
        public void clsTable_AddGetUpdateDelete()
        {
            var item = NewItem("one", 1);
            // Add fills ID from the identity column.
            item.Add(sql);
            Assert.Equal(1, item.ID);
            // With no interface argument, the connection configured in ConfigurationHelper is
            // used.
            NewItem("two", 2).Add();
            NewItem("three", 3).Add(sql);
            Assert.Equal(3, sql.Generic_DsRead("SELECT * FROM tblItems WHERE Active = @p", new Hashtable { { "p", true } }, CommandType.Text).Tables[0].Rows.Count);
            sql.Generic_DsRead("CREATE TABLE tblSlots (ID int IDENTITY(1,1) PRIMARY KEY, Length time(7))");
            // One hour, thirty minutes and 250 ms checks that milliseconds survive.
            new Slot { Length = new TimeSpan(0, 1, 30, 0, 250) }.Add(sql);
            Assert.Equal(new TimeSpan(0, 1, 30, 0, 250), ((Slot)Slot.GetSingleItem("SELECT * FROM tblSlots", sql)).Length);

            var single = (Item)Item.GetSingleItem("SELECT * FROM tblItems WHERE ID = 1", sql);
            Assert.Equal("one", single.Name);
            // State, Active and Created come back converted from nchar, bit and datetime.
            Assert.Equal(ItemState.Open, single.State);
            Assert.True(single.Active);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), single.Created);
            // A query with no row gives null.
            Assert.Null(Item.GetSingleItem("SELECT * FROM tblItems WHERE ID = 99", sql));
            // Only items with Amount of at least 2, in ID order.
            Assert.Equal(new[] { "two", "three" }, Item.GetMultipleItems("spItems", new Hashtable { { "MinAmount", 2.0 } }, sql).Cast<Item>().Select(x => x.Name));
            // ExecuteQuery returns a DataTable and Execute a DataSet; COUNT comes back as an int.
            Assert.Equal(3, Item.ExecuteQuery("SELECT * FROM tblItems", sql).Rows.Count);
            Assert.Equal(3, Item.Execute("SELECT COUNT(*) AS n FROM tblItems", null, null, sql).Tables[0].Rows[0][0]);

            single.Name = "uno";
            single.State = ItemState.Closed;
            single.Update(sql);
            var items = AllItems();
            Assert.Equal("uno", items[0].Name);
            Assert.Equal(ItemState.Closed, items[0].State);
            items[1].Amount = 20;
            items[2].Amount = 30;
            // UpdateAll writes each item; amount 1 is unchanged, 20 and 30 are new.
            Item.UpdateAll(items, sql);
            Assert.Equal(new double?[] { 1, 20, 30 }, AllItems().Select(x => x.Amount));

            items[0].Delete(sql);
            Assert.Equal(2, AllItems().Count);
            // The static DeleteAll removes the listed item, leaving only 'three'.
            Item.DeleteAll(new List<Item> { items[1] }, sql);
            Assert.Equal("three", AllItems().Single().Name);
            // The instance DeleteAll leaves the table empty.
            items[2].DeleteAll(sql);
            Assert.Empty(AllItems());
        }

        [Fact]
        public void clsTable_AddAllSaveAllAndVersions()
        {
            var items = Enumerable.Range(1, 5).Select(i => NewItem("n" + i, i)).ToList();
            Assert.Equal(5, Item.AddAll(items, 2, sql));

            var saved = AllItems();
            saved[0].Amount = 100;
            saved.Add(NewItem("new", 6));
            // Matched on ID, the changed first item updates its row and the new item with ID 0 is
            // inserted; the result 6 equals the six items passed.
            Assert.Equal(6, Item.SaveAll(saved, new List<string> { "ID" }, Item.SaveOptions.Update, sql, false));
            var all = AllItems();
            Assert.Equal(6, all.Count);
            Assert.Equal(100, all[0].Amount);
            Assert.Equal("new", all[5].Name);

            var single = NewItem("single", 7);
            // With ID 0, Save inserts and fills ID, 7 after six rows; the second Save updates that
            // row.
            single.Save(sql);
            Assert.Equal(7, single.ID);
            single.Amount = 70;
            single.Save(sql);
            Assert.Equal(70, AllItems().Last().Amount);

            // Copies the stored row into tblVersionsItems with an ArchivingDate; it takes no
            // interface, so it uses the configured connection.
            single.MovePrevVersion();
            var version = Item.ExecuteQuery("SELECT * FROM tblVersionsItems", sql).Rows.Cast<DataRow>().Single();
            Assert.Equal("single", version["Name"]);
            Assert.IsType<DateTime>(version["ArchivingDate"]);

            // With null, the result has the table's columns in table order and no rows.
            var structure = Item.GetDataTableStructure(null, sql);
            Assert.Empty(structure.Rows);
            Assert.Equal(new[] { "ID", "Name", "Amount", "Active", "State", "Created" }, structure.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            // The condition string refers to the incoming row by the alias Source.
            Item.SaveAll(new List<Item> { NewItem("low", 1), NewItem("high", 9) }, new List<string> { "ID" }, Item.SaveOptions.Update, "Source.Name = 'high'", sql, false);
            Assert.Equal("high", AllItems().Last().Name);
            // The count returned covers all 1001 inserted items.
            Assert.Equal(1001, Item.AddAll(Enumerable.Range(0, 1001).Select(i => NewItem("many", i)).ToList(), sql));
        }

        [Fact]
        public void BulkInsertAndBulkCopy()
        {
            var table = new DataTable();
            table.Columns.Add("Number", typeof(int));
            table.Columns.Add("Text", typeof(string));
            table.Columns.Add("Moment", typeof(DateTime));
            table.Columns.Add("Flag", typeof(bool));
            table.Columns.Add("Note", typeof(string));
            table.Rows.Add(1, "uno", new DateTime(2021, 5, 6, 7, 8, 9), true, DBNull.Value);
            // BulkInsert and then BulkCopy load the same table; DBNull lands as NULL, and the
            // second row shows the changed values.
            sql.BulkInsert(table, "tblBulk");
            table.Rows[0]["Number"] = 2;
            table.Rows[0]["Note"] = "copied";
            sql.BulkCopy(table, "tblBulk");
            var rows = Item.ExecuteQuery("SELECT * FROM tblBulk ORDER BY Number", sql).Rows;
            Assert.Equal(new object[] { 1, "uno", new DateTime(2021, 5, 6, 7, 8, 9), true, DBNull.Value }, rows[0].ItemArray);
            Assert.Equal(new object[] { 2, "uno", new DateTime(2021, 5, 6, 7, 8, 9), true, "copied" }, rows[1].ItemArray);
            // With one pooled connection and a 3 s connect timeout, the second BulkCopy times out
            // unless the first has released its connection.
            var onePooledConnection = new clsSqlInterface(connectionString + ";Max Pool Size=1;Connect Timeout=3");
            onePooledConnection.BulkCopy(table, "tblBulk");
            onePooledConnection.BulkCopy(table, "tblBulk");
        }

        [Fact]
        public void clsTable_BulkInsert_TakesEntityTable_AndRefusedRollsBack()
        {
            var structure = Item.GetDataTableStructure(null, sql);
            // The ID 0 gives way to the identity value, so the row gets 1; "C" reads back as
            // ItemState.Closed.
            structure.Rows.Add(0, "bulk", 1.5, false, "C", new DateTime(2020, 1, 1));
            // A null table name means the entity's own table.
            Item.BulkInsert(structure, null, sql);
            var item = (Item)Item.GetSingleItem("SELECT * FROM tblItems", sql);
            Assert.Equal(1, item.ID);
            Assert.Equal(ItemState.Closed, item.State);

            // A missing target table surfaces as an InvalidOperationException wrapping the
            // SqlException.
            Assert.IsType<SqlException>(Assert.Throws<InvalidOperationException>(() => sql.BulkInsert(structure, "tblMissing")).InnerException);
            Item.BulkInsert(structure, "tblItems", sql);
            // The refused load added nothing, so this second load brings the count to two.
            Assert.Equal(2, AllItems().Count);
        }

        /// <summary>A caller's own ISqlInterface over SQLite, as a caller of the library writes it for SaveAll with a delegate.</summary>
        class OwnSqlInterface : ISqlInterface
        {
            /// <summary>
            /// One open connection shared by every command; the test opens it.
            /// </summary>
            public SqliteConnection Connection;
            public override int Timeout { get; set; }
            /// <summary>
            /// Runs the text as a single SQLite statement and reports affected rows under ROWCOUNT;
            /// HashIn and commandType are ignored.
            /// </summary>
            public override DataSet Generic_Execute(string ProcName, Hashtable HashIn, ref Hashtable HashOut, CommandType commandType)
            {
                using (var command = new SqliteCommand(ProcName, Connection))
                    HashOut["ROWCOUNT"] = command.ExecuteNonQuery();
                return new DataSet();
            }
            /// <summary>
            /// Both read overloads throw, so the test passes only if Save and SaveAll use
            /// Generic_Execute and the builders below.
            /// </summary>
            public override DataSet Generic_DsRead(string ProcName, Hashtable HashIn, CommandType commandType) { throw new NotSupportedException(); }
            public override DataSet Generic_DsRead(string ProcName, Hashtable HashIn, ref Hashtable HashOut, CommandType commandType) { throw new NotSupportedException(); }
            /// <summary>
            /// Builds an UPDATE with no WHERE clause and ignores the key arguments, so it changes
            /// every row; the table holds one row whenever it runs here.
            /// </summary>
            public override string CreateUpdateSql(string TableName, Hashtable HashIn, string PK_NAME, object PK_ID)
            {
                return "UPDATE " + TableName + " SET " + string.Join(",", HashIn.Keys.Cast<string>().Select(k => "[" + k + "]=" + Value(HashIn[k])));
            }
            public override string CreateInsertSql(string TableName, Hashtable HashIn, string TableKey, InsertSqlMode mode)
            {
                // INSERT ... SELECT of literal values; field and value order agree because both
                // walk the same Hashtable's keys.
                return "INSERT INTO " + TableName + "(" + CreateFieldsList(HashIn) + ") SELECT " + CreateFieldValues(HashIn);
            }
            public override string CreateFieldValues(Hashtable HashIn) { return string.Join(",", HashIn.Keys.Cast<string>().Select(k => Value(HashIn[k]))); }
            public override string CreateFieldsList(Hashtable HashIn) { return string.Join(",", HashIn.Keys.Cast<string>().Select(k => "[" + k + "]")); }
            /// <summary>
            /// null becomes NULL; other values are formatted with the invariant culture, so 2.0
            /// becomes '2', and single quotes are doubled.
            /// </summary>
            static string Value(object value) { return value == null ? "NULL" : "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'"; }
        }

        [Fact]
        public void SaveAll_WithDelegate_QueuedThroughOwnInterface()
        {
            var own = new OwnSqlInterface { Connection = new SqliteConnection("Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")) };
            own.Connection.Open();
            var create = new SqliteCommand("CREATE TABLE tblItems (ID INTEGER PRIMARY KEY, Name TEXT, Amount REAL, Active, State, Created)", own.Connection);
            create.ExecuteNonQuery();

            Item.SaveAllEventArgs Save(double amount)
            {
                // The delegate may run on another thread, so its argument comes back through a
                // TaskCompletionSource, waited for up to 20 s.
                var heard = new TaskCompletionSource<Item.SaveAllEventArgs>();
                // The delegate throws after recording its argument, checking that a failing
                // subscriber doesn't stop later saves; the Hashtable returns in parameters.
                Item.SaveAll(new List<Item> { NewItem("a", amount) }, new List<string> { "Name" }, Item.SaveOptions.Update, null, null, null, own, false, e => { heard.SetResult(e); throw new InvalidOperationException("a subscriber that fails"); }, new Hashtable { { "who", "test" } }, 0);
                Assert.True(heard.Task.Wait(TimeSpan.FromSeconds(20)));
                return heard.Task.Result;
            }
            var ok = Save(1);
            Assert.Equal(ISqlInterface.Execute.ExecuteResult.OK, ok.executeResult);
            Assert.Equal("test", ok.parameters["who"]);
            // Keyed on Name, the second save updates the 'a' row, so its amount becomes 2.
            Assert.Equal(ISqlInterface.Execute.ExecuteResult.OK, Save(2).executeResult);
            Assert.Equal(2.0, new SqliteCommand("SELECT Amount FROM tblItems WHERE Name = 'a'", own.Connection).ExecuteScalar());
            var byKey = NewItem("b", 4);
            byKey.ID = 1;
            // Saving with ID 1 through the same interface rewrites the one row, so every name is
            // 'b'.
            byKey.Save(own);
            Assert.Equal("b", new SqliteCommand("SELECT group_concat(Name) FROM tblItems", own.Connection).ExecuteScalar());

            // With the table dropped, the next save reports KO and puts the exception type in
            // error.
            new SqliteCommand("DROP TABLE tblItems", own.Connection).ExecuteNonQuery();
            var ko = Save(3);
            Assert.Equal(ISqlInterface.Execute.ExecuteResult.KO, ko.executeResult);
            Assert.Contains("SqliteException", ko.error);
            // The failed save leaves a transaction open on the shared connection; ROLLBACK ends it
            // so the table can be recreated and saved into again.
            new SqliteCommand("ROLLBACK", own.Connection).ExecuteNonQuery();
            create.ExecuteNonQuery();
            Assert.Equal(ISqlInterface.Execute.ExecuteResult.OK, Save(4).executeResult);
        }
    }
}
