/*
 * xUnit facts for the CyveNor.Data helpers: the static cache clsCache and its clearing methods,
 * the string and validation helpers in UtilitiesData, the SQL text built by clsSqlInterface, and
 * the mapping between DataRow columns and clsTable properties through the Item and Plain models.
 * Each fact builds its own input and checks exact expected values. clsCache is static and shared,
 * so its fact clears the whole cache before it stores anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CyveNor.Data;
using Xunit;

namespace EvriTia.Tests
{
    /// <summary>
    /// The enum values are chars, so a "C" column is expected to map to Closed, and GetProperty is
    /// expected to give back the char 'C'.
    /// </summary>
    [CharEnum]
    public enum ItemState { Open = 'O', Closed = 'C' }

    /// <summary>
    /// _TableName and _TableKey are declared here, yet the expected CreateFieldsString output below
    /// lists only the six data columns without them.
    /// </summary>
    public class Item : clsTable<Item>
    {
        public string _TableName { get; } = "tblItems";
        public string _TableKey { get; } = "ID";
        public int ID { get; set; }
        public string Name { get; set; }
        public double? Amount { get; set; }
        public bool Active { get; set; }
        public ItemState State { get; set; }
        public DateTime? Created { get; set; }
    }

    /// <summary>
    /// Plain declares no _TableName. CreateDynamicProperties is expected to give a string for Plain
    /// but to throw for Item.
    /// </summary>
    public class Plain : clsTable<Plain>
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Flag { get; set; }
        public DateTime When { get; set; }
    }

    public class DataTests
    {
        /// <summary>
        /// Wraps a single value under the key "f", so every SQL builder below names the column [f].
        /// </summary>
        static Hashtable H(object value) => new Hashtable { { "f", value } };

        [Fact]
        public void clsCache_ExpiryAndClears()
        {
            // The cache is static and other code can fill it, so it starts empty here; otherwise
            // the Assert.Empty checks would fail.
            clsCache.ClearAllCache();
            clsCache.SetCache("ClassA", "one", "v1");
            clsCache.SetCache("ClassA", "two", "v2");
            clsCache.SetCache("ClassB", "one", "v3");
            clsCache.SetCache("pre_x", new MemoryStream());
            clsCache.SetCache("ClassB:pre_y", 6);
            // An entry stored with -1 is expected to read as null and also to be removed from
            // CachedObjects by that read.
            clsCache.SetCache("old", 5, -1);
            Assert.Equal("v1", clsCache.GetCache("ClassA", "one"));
            Assert.Null(clsCache.GetCache("old"));
            Assert.False(clsCache.CachedObjects.ContainsKey("old"));

            // The lowercase "classa" must still clear the ClassA entries. The next line reads
            // "ClassB:one", which shows that the two-argument form keys an entry as "Class:key".
            clsCache.ClearCacheByClassName("classa");
            Assert.Null(clsCache.GetCache("ClassA", "two"));
            Assert.Equal("v3", clsCache.GetCache("ClassB:one"));
            var stream = (MemoryStream)clsCache.GetCache("pre_x");
            clsCache.ClearCacheByPrefix("pre_");
            Assert.Null(clsCache.GetCache("pre_x"));
            // The stream is expected to be disposed when its entry is cleared. A disposed
            // MemoryStream reports CanRead as false.
            Assert.False(stream.CanRead);
            // "ClassB:pre_y" survives ClearCacheByPrefix("pre_") because the prefix is matched
            // against the start of the whole key.
            Assert.Equal(6, clsCache.GetCache("ClassB:pre_y"));
            clsCache.ClearCacheByRegex("^ClassB:");
            // Trace of what is left: the ClassA entries, pre_x and old are already gone, so only
            // ClassB:one and ClassB:pre_y remain, and the regex matches both of them.
            Assert.Empty(clsCache.CachedObjects);
            clsCache.SetCache("z", stream = new MemoryStream());
            clsCache.ClearAllCache();
            Assert.Empty(clsCache.CachedObjects);
            Assert.False(stream.CanRead);
        }

        [Fact]
        public void UtilitiesData_SplitChecksAndDomains()
        {
            // Quoted pieces keep their quote characters, and the separator inside the quotes does
            // not split them.
            Assert.Equal(new[] { "a", "\"b,c\"", "d" }, UtilitiesData.Split("a,\"b,c\",d", ",", "\"", false));
            string[] output = null;
            string message = null;
            Assert.True(UtilitiesData.SplitEx("a|\"b|c\"|d", "|", "\"", ref output, ref message));
            Assert.Equal(new[] { "a", "\"b|c\"", "d" }, output);
            Assert.Equal("SUCCESS", message);
            // An opening quote that is never closed makes SplitEx return false.
            Assert.False(UtilitiesData.SplitEx("a|\"b", "|", "\"", ref output, ref message));

            Assert.True(UtilitiesData.IsNumeric("1.5e3"));
            Assert.False(UtilitiesData.IsNumeric("abc"));
            Assert.False(UtilitiesData.IsNumeric(DateTime.Now));
            Assert.True(UtilitiesData.IsInteger("42"));
            Assert.True(UtilitiesData.IsDate("2020-01-31"));
            Assert.False(UtilitiesData.IsDate("not a date"));
            Assert.True(UtilitiesData.IsEmail("mario.rossi@example.com"));
            Assert.False(UtilitiesData.IsEmail("mario@"));
            Assert.Equal("www.shop", UtilitiesData.GetSubDomain(new Uri("http://www.shop.example.com/")));
            Assert.Equal("example.com", UtilitiesData.GetBaseDomain(new Uri("http://www.shop.example.com/")));
            // A host given as an IP address is expected to have no subdomain.
            Assert.Null(UtilitiesData.GetSubDomain(new Uri("http://127.0.0.1/")));
            Assert.Equal("perche citta", UtilitiesData.RemoveDiacritics("perché città"));
            // The expected text is trimmed, its quote doubled, and ';' and ',' turned into single
            // spaces, with runs of spaces collapsed into one.
            Assert.Equal("l''a b c", UtilitiesData.CleanStringForSql(" l'a;b,  c "));
            Assert.Equal("a-b-c", UtilitiesData.NormalizeUrl("a b//c"));
            // The text is percent-encoded as UTF-8: 'è' becomes two bytes and the emoji becomes
            // four.
            Assert.Equal("a%20b%0A%C3%A8%F0%9F%98%80", UtilitiesData.UrlEncode("a b\nè😀"));
            Assert.Equal(7, UtilitiesData.IntTryParse("7"));
            // Input that does not parse gives 0 and sets valid to false.
            Assert.Equal(0, UtilitiesData.Int64TryParse("x", out bool? valid));
            Assert.False(valid);
        }

        [Fact]
        public void SqlBuilders_BuildText()
        {
            // Only the SQL text is compared; none of it is run against a server.
            var sql = new clsSqlInterface("Server=127.0.0.1,1;Database=x");
            var date = new DateTime(2020, 1, 2, 3, 4, 5, 6);
            Assert.Equal("NULL", sql.CreateFieldValues(H(null)));
            Assert.Equal("'2020-01-02 03:04:05.006'", sql.CreateFieldValues(H(date)));
            Assert.Equal("'1.5'", sql.CreateFieldValues(H(1.5m)));
            Assert.Equal("0x0AFF", sql.CreateFieldValues(H(new byte[] { 10, 255 })));
            Assert.Equal("N'l''a'", sql.CreateFieldValues(H("l'a")));
            Assert.Equal("[f],[a]]b]", sql.CreateFieldsList(new Hashtable { { "f", 1 } }) + ",[a]]b]");
            // Passing a key name adds an "output INSERTED.ID" clause before VALUES.
            Assert.Equal("INSERT INTO tblX([f])  output INSERTED.ID VALUES(N'x')", sql.CreateInsertSql("tblX", H("x"), "ID"));
            Assert.Equal("INSERT INTO tblX([f])  VALUES(0x0AFF)", sql.CreateInsertSql("tblX", H(new byte[] { 10, 255 })));
            Assert.Equal("INSERT INTO tblX([f])  SELECT '2'", sql.CreateInsertSql("tblX", H(2), null, ISqlInterface.InsertSqlMode.Select));
            // The key "5'" is expected to come out as '5', with its stray quote dropped rather
            // than doubled.
            Assert.Equal("UPDATE tblX SET [f]=NULL WHERE ID='5'", sql.CreateUpdateSql("tblX", H(null), "ID", "5'"));
            // In "Where" mode a null becomes IS NULL, while the default mode writes "=".
            Assert.Equal("[f] IS NULL", clsSqlInterface.CreateFieldsPair(H(null), "Where"));
            Assert.Equal("[f]=0x01", clsSqlInterface.CreateFieldsPair(H(new byte[] { 1 })));
            // Rows are matched on the listed key fields, and two NULLs count as equal.
            Assert.Equal("MERGE INTO tblX as Target \nUSING (VALUES (N'x')) as Source ([f]) \nON (Target.f=Source.f OR (Target.f IS NULL AND Source.f IS NULL)) \nWHEN NOT MATCHED THEN \nINSERT ([f]) VALUES ([f]);\n",
                sql.CreateMergeSql("tblX", H("x"), new List<string> { "f" }));
        }

        [Fact]
        public void clsTable_PropertyMapping()
        {
            var table = new DataTable();
            table.Columns.Add("ID", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Amount", typeof(double));
            table.Columns.Add("Active", typeof(bool));
            table.Columns.Add("State", typeof(string));
            // Created is a TimeSpan column, but the property is a DateTime?, so the two hours are
            // expected on 0001-01-01.
            table.Columns.Add("Created", typeof(TimeSpan));
            table.Columns.Add("Unknown", typeof(string));
            // The DBNull must clear the Amount of 1 set below, and the extra Unknown column must
            // be ignored without an error.
            table.Rows.Add(3, "three", DBNull.Value, true, "C", TimeSpan.FromHours(2), "x");

            var item = new Item { Amount = 1 };
            item.SetPropertiesFromDataRow(table.Rows[0]);
            Assert.Equal(3, item.ID);
            Assert.Equal("three", item.Name);
            Assert.Null(item.Amount);
            Assert.True(item.Active);
            Assert.Equal(ItemState.Closed, item.State);
            Assert.Equal(new DateTime(1, 1, 1, 2, 0, 0), item.Created);
            Assert.Equal('C', item.GetProperty("state"));
            // The text "2.5" is converted to the double property.
            item.SetProperty("Amount", "2.5");
            Assert.Equal(2.5, item.Amount);

            Assert.Equal("[ID],[Name],[Amount],[Active],[State],[Created]", item.CreateFieldsString());
            Assert.Equal("[ID], [Name], [Amount], [Active], [State], [Created]", item.CreateFieldsString(", "));
            Assert.Throws<Exception>(() => item.CreateDynamicProperties());
            Assert.Equal("Convert.ToInt32(it[\"ID\"]) as ID,Convert.ToString(it[\"Name\"]) as Name,Convert.ToBoolean(iif(it[\"Flag\"]==null,1,0)) as Flag",
                new Plain().CreateDynamicProperties());
            // Changing the clone's Name must leave the original unchanged.
            var clone = item.Clone();
            clone.Name = "other";
            Assert.Equal("three", item.Name);
        }
    }
}
