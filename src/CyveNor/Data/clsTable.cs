/*
 * Maps rows of a database table onto objects of a derived type T and writes those objects back,
 * building SQL text by hand and sending it through an ISqlInterface, which is a new
 * clsSqlInterface when none is passed. Each derived type describes its table through public
 * properties read by reflection: _TableName, _TableKey, optionally _IdentityAutomatic, and the
 * column list RecordFieldName. The constructor fills that list with every public property name
 * except those starting with an underscore, Properties and RecordFieldName. Reads flow from a
 * DataRow through SetPropertiesFromDataRow and SetProperty, which convert column values to
 * property types. Writes flow through CreateFieldsHashtable and GetProperty into column/value
 * tables that become UPDATE, INSERT, MERGE or DELETE text, and ClearCache is the hook invoked
 * after writes.
 */
using System;
using System.Xml.Serialization;
using System.Data;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using EvriTia.Extensions;

namespace CyveNor.Data
{
    /// <summary>
    /// Derived types pass themselves as T, as in Orders : clsTable&lt;Orders&gt;, so static helpers
    /// can create instances with new T() and return typed lists; the new() constraint requires a
    /// public parameterless constructor, which is also where the field list is built.
    /// </summary>
    [Serializable()]
    public abstract class clsTable<T> where T : clsTable<T>, new()
    {
        /// <summary>
        /// Serializes the filling of RecordFieldName in the constructor; being static in a generic
        /// type, there is one lock per closed type T.
        /// </summary>
        static readonly object locker = new object();
        /// <summary>
        /// Static per closed type T, so each derived table class holds its own value.
        /// </summary>
        public static DBTypes DBType { get; set; }

        public enum DBTypes
        {
            SqlServer,
            PostgreSql,
        }
        /// <summary>
        /// Column names this object maps, filled by the constructor and then used for reading rows,
        /// building field tables and field strings; matching against DataRow columns ignores case,
        /// matching against SqlDataReader columns does not.
        /// </summary>
        public List<string> RecordFieldName { get; set; }
        /// <summary>
        /// Set to the object itself as the constructor's first step; metadata such as _TableName
        /// and _TableKey is read through it by reflection, so the runtime derived type's properties
        /// are found.
        /// </summary>
        internal object CurrentInstance;
        /// <summary>
        /// Per closed type T; when true, the instance write methods Update, Add, Delete and
        /// DeleteAll call ClearCache after executing.
        /// </summary>
        public static bool UseCache = false;
        /// <summary>
        /// new T() runs the clsTable constructor, so the returned object already has
        /// CurrentInstance and RecordFieldName set.
        /// </summary>
        public static T CreateNewInstance()
        {
            return new T();
        }

        /// <summary>
        /// Runs the query and maps only the first row of the first table into a new T; returns null
        /// when that table has no rows, and the caller casts the object result. The DataSet must
        /// hold at least one table.
        /// </summary>
        public static object GetSingleItem(string strSql, ISqlInterface SQLInterface = null)
        {
            dynamic Item = null;
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            var ds = SQLInterface.Generic_DsRead(strSql);
            if (ds.Tables[0].Rows.Count > 0)
            {
                Item = clsTable<T>.CreateNewInstance();
                Item.SetPropertiesFromDataRow(ds.Tables[0].Rows[0]);
            }
            return Item;
        }

        /// <summary>
        /// Returns the first result table as-is, or null when the query produced no tables; no
        /// mapping to T happens here.
        /// </summary>
        public static DataTable ExecuteQuery(string strSql, ISqlInterface SQLInterface = null)
        {
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            var ds = SQLInterface.Generic_DsRead(strSql);
            if (ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// HashOut is passed on by ref from this method's own parameter, so entries the interface
        /// writes into that Hashtable are visible to the caller, but a replacement Hashtable
        /// assigned through ref is not.
        /// </summary>
        public static DataSet Execute(string strSql, Hashtable HashIn, Hashtable HashOut, ISqlInterface SQLInterface = null)
        {
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            return SQLInterface.Generic_Execute(strSql, HashIn, ref HashOut);
        }

        /// <summary>
        /// Maps every row of the first table to a new T. With PreserveOrder the list follows row
        /// order; without it rows are mapped in parallel into a ConcurrentBag, so the resulting
        /// order is not defined. HashIn is handed to the read call as its input table.
        /// </summary>
        public static List<Object> GetMultipleItems(string strSql, Hashtable HashIn = null, ISqlInterface SQLInterface = null, bool PreserveOrder= true)
        {
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            List<Object> items;
            // The DataSet is disposed when the block ends; the mapped objects keep the values
            // copied into their properties, not references to the rows.
            using (DataSet ds = SQLInterface.Generic_DsRead(strSql, HashIn))
            {
                if (PreserveOrder == false)
                {
                    var Items = new ConcurrentBag<object>();
                    // Each iteration creates and fills only its own instance; the constructor's
                    // list setup that all instances run is guarded by locker.
                    Parallel.ForEach(ds.Tables[0].AsEnumerable(), (row) =>
                    {
                        dynamic Item = clsTable<T>.CreateNewInstance();
                        Item.SetPropertiesFromDataRow(row);
                        Items.Add(Item);
                    });

                    items = Items.ToList<object>();
                }
                else
                {
                    var Items = new List<object>();
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        dynamic Item = clsTable<T>.CreateNewInstance();
                        Item.SetPropertiesFromDataRow(ds.Tables[0].Rows[i]);
                        Items.Add(Item);
                    };
                    items = Items.ToList<object>();
                }
            }
            return items;
        }
        /// <summary>
        /// Builds one UPDATE for this object from its field table, the key column name and the
        /// key's current value, then executes it. When _IdentityAutomatic is true or absent,
        /// CreateFieldsHashtable has removed the key, so it is not part of the SET list.
        /// </summary>
        public virtual void Update(ISqlInterface SQLInterface = null)
        {
            var fields = new Hashtable();
            Hashtable HashOut = new Hashtable();
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            fields = CreateFieldsHashtable();
            string strSql = null;
            // Table name and key column come from _TableName and _TableKey; the key value is read
            // through GetProperty, so an enum key arrives in the converted form GetProperty
            // returns.
            strSql = SQLInterface.CreateUpdateSql((String)CurrentInstance.GetType().GetProperty("_TableName").GetValue(CurrentInstance), fields, (String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance), this.GetProperty((String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance)));

            // Seeds the ROWCOUNT entry of the output table before execution.
            HashOut.Add("ROWCOUNT", 0);
            SQLInterface.Generic_Execute(strSql, null, ref HashOut);
            if (UseCache)
            {
                ClearCache();
            }
        }

        /// <summary>
        /// Concatenates one UPDATE per item, in list order, into a single text and runs it with one
        /// call and an empty input table; with an empty list the text stays empty and is still
        /// passed to Generic_Execute.
        /// </summary>
        public static void UpdateAll(List<T> Items, ISqlInterface SQLInterface = null)
        {
            var fields = new Hashtable();
            Hashtable HashOut = new Hashtable();
            string strSql = "";
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            foreach (T Item in Items)
            {
                fields = Item.CreateFieldsHashtable();

                strSql = strSql + SQLInterface.CreateUpdateSql((String)Item.CurrentInstance.GetType().GetProperty("_TableName").GetValue(Item.CurrentInstance), fields, (String)Item.CurrentInstance.GetType().GetProperty("_TableKey").GetValue(Item.CurrentInstance), Item.GetProperty((String)Item.CurrentInstance.GetType().GetProperty("_TableKey").GetValue(Item.CurrentInstance)));
            }
            fields = new Hashtable();
            SQLInterface.Generic_Execute(strSql, fields, ref HashOut);
        }

        /// <summary>
        /// The Add overloads forward to Add(TableName, SQLInterface), filling the missing argument
        /// with null.
        /// </summary>
        public virtual void Add()
        {
            Add(null, null);
        }
        public virtual void Add(ISqlInterface SQLInterface = null)
        {
            Add(null, SQLInterface);
        }
        public virtual void Add(String TableName)
        {
            Add(TableName, null);
        }

        /// <summary>
        /// Inserts this object with CreateInsertSql in Values mode, then copies the PK_ID entry of
        /// the output table into the property named by _TableKey; if PK_ID comes back as 57, the
        /// key property is set to 57 through SetProperty's type conversion. A non-null TableName
        /// overrides _TableName.
        /// </summary>
        public virtual void Add(String TableName = null, ISqlInterface SQLInterface = null)
        {
            var fields = new Hashtable();
            Hashtable HashOut = new Hashtable();
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            fields = CreateFieldsHashtable();

            if (TableName == null)
                TableName = (String)CurrentInstance.GetType().GetProperty("_TableName").GetValue(CurrentInstance);

            // Seeded with 0, so the key property is set to 0 when no PK_ID is written back.
            HashOut["PK_ID"] = 0;
            string strSql = SQLInterface.CreateInsertSql(TableName, fields, null, ISqlInterface.InsertSqlMode.Values);
            SQLInterface.Generic_Execute(strSql, null, ref HashOut);
            
            this.SetProperty((String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance), HashOut["PK_ID"]);
            if (UseCache)
            {
                ClearCache();
            }
        }

        /// <summary>
        /// A ChunkSize of 0 is replaced by 1000 in the worker overload.
        /// </summary>
        public static int AddAll(List<T> Items, ISqlInterface SQLInterface = null, bool IdentityInsert = false)
        {
            return AddAll(Items, 0, SQLInterface, IdentityInsert);
        }

        /// <summary>
        /// Inserts the items as multi-row INSERT ... VALUES statements, one per chunk, and returns
        /// the sum of the ROWCOUNT values read back after each chunk. The table name comes from the
        /// first item, and a null Items list throws NullReferenceException at Items.Count.
        /// </summary>
        public static int AddAll(List<T> Items, int ChunkSize, ISqlInterface SQLInterface = null, bool IdentityInsert = false)

        {
            int count = 0;
            string TableName = "";

            Hashtable fields = new Hashtable();
            Hashtable HashOut = new Hashtable();
            string strSql = "";
            
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            if (Items != null && Items.Count() > 0)
            {
                TableName = (string)Items[0].GetType().GetProperty("_TableName").GetValue(Items[0]);
            }

            if (Items.Count > 0)
            {
                // Zero, negative values and anything above 1000 become 1000, while a size such as
                // 250 is kept.
                if (ChunkSize <= 0 || ChunkSize > 1000)
                    ChunkSize = 1000;

                String fieldsList;
                List<List<T>> Groups = Items.ChunkBy<T>(ChunkSize);

                // ROWCOUNT must exist before the first call; after each chunk its text is
                // converted with ToInt and added to count.
                HashOut.Add("ROWCOUNT", "");
                foreach (var row in Groups)
                {
                    string value = null;
                    //----------------COMMON FIELDS and FIELDVALUES inserts
                    fields = row[0].CreateFieldsHashtable(IdentityInsert: IdentityInsert);
                    // The column list comes from the chunk's first item only, so every item's
                    // field table must have the same keys for its values to line up with these
                    // columns.
                    fieldsList = "(" + SQLInterface.CreateFieldsList(fields) + ")";

                    foreach (T Item in row)
                    {
                        fields = Item.CreateFieldsHashtable(IdentityInsert: IdentityInsert);
                        // Each item appends a line of the form (v1,v2,...) followed by a comma;
                        // RemoveLast is then applied to the accumulated text before it goes into
                        // the statement.
                        value = value + "\n(" + SQLInterface.CreateFieldValues(fields) + "),";
                    }
                    value = value.RemoveLast();
                    //-----------------

                    strSql = "INSERT INTO " + TableName + fieldsList;
                    strSql = strSql + " VALUES " + value;

                    SQLInterface.Generic_Execute(strSql, null, ref HashOut);
                    count = count + HashOut["ROWCOUNT"].ToString().ToInt();
                }
            }
            return count;
        }

        /// <summary>
        /// Deletes the items' rows with DELETE ... WHERE key IN (...) statements, quoting every key
        /// value with QuoteLiteral. Table and key names come from the first item, and the column
        /// name written into the statement is the key property's own declared name.
        /// </summary>
        public static void DeleteAll(List<T> Items, ISqlInterface SQLInterface = null)
        {
            if (Items.Count > 0)
            {
                String TableName = "";
                String TableKey = "";
                var fields = new Hashtable();
                Hashtable HashOut = new Hashtable();
                string strSql = "";

                if (SQLInterface == null)
                    SQLInterface = new clsSqlInterface();


                if (Items != null && Items.Count() > 0)
                {
                    TableName = (string)Items[0].GetType().GetProperty("_TableName").GetValue(Items[0]);
                    TableKey = (string)Items[0].GetType().GetProperty("_TableKey").GetValue(Items[0]);
                }
                string IdIN = "";
                for (int i = 0; i < Items.Count; i++)
                {
                    // The key property is looked up by its exact, case-sensitive public name; keys
                    // 42 and O'Neil add '42', and 'O''Neil', to the list.
                    IdIN = IdIN + QuoteLiteral(Items[i].GetType().GetProperty(TableKey).GetValue(Items[i])) + ",";
                    if (i % 100 == 0)
                    {
                        IdIN = IdIN.RemoveLast();
                        strSql = "DELETE FROM " + TableName + " WHERE " + Items[i].GetType().GetProperty(TableKey).Name + " IN (" + IdIN + ")";
                        SQLInterface.Generic_Execute(strSql, null, ref HashOut);
                        IdIN = "";
                    }
                }
                // Sends the keys still collected after the loop in one last statement.
                if (IdIN != "")
                {
                    IdIN = IdIN.RemoveLast();
                    strSql = "DELETE FROM " + TableName + " WHERE " + Items[0].GetType().GetProperty(TableKey).Name + " IN (" + IdIN + ")";
                    SQLInterface.Generic_Execute(strSql, null, ref HashOut);
                }
            }
        }

        /// <summary>
        /// Matches on the first item's _TableKey property; an empty list returns 0 without touching
        /// the database.
        /// </summary>
        public static int SaveAll(List<T> Items)
        {
            if (Items.Count > 0)
                return SaveAll(Items, new List<string> { (string)Items[0].GetType().GetProperty("_TableKey").GetValue(Items[0]) });
            else
                return 0;

        }

        /// <summary>
        /// These shorter overloads default to SaveOptions.Update and forward to the full SaveAll.
        /// </summary>
        public static int SaveAll(List<T> Items, List<string> MatchFields)
        {
            return SaveAll(Items, MatchFields, SaveOptions.Update, null, false);
        }

        public static int SaveAll(List<T> Items, List<string> MatchFields, int ChunkSize)
        {
            return SaveAll(Items, MatchFields, SaveOptions.Update, null, false, ChunkSize);
        }

        public static int SaveAll(List<T> Items, List<string> MatchFields, ISqlInterface SQLInterface, int ChunkSize)
        {
            return SaveAll(Items, MatchFields, SaveOptions.Update, SQLInterface, false, ChunkSize);
        }

        public static int SaveAll(List<T> Items, List<string> MatchFields, SaveOptions saveOptions = SaveOptions.Insert, ISqlInterface SQLInterface = null, bool IdentityInsert = false, int ChunkSize = 0)
        {
            return SaveAll(Items, MatchFields, saveOptions, null, null, null, SQLInterface, IdentityInsert, null, null, ChunkSize);
        }

        public static int SaveAll(List<T> Items, List<string> MatchFields, SaveOptions saveOptions = SaveOptions.Insert, string InsertCondition = null, ISqlInterface SQLInterface = null, bool IdentityInsert = false)
        {
            return SaveAll(Items, MatchFields, saveOptions, InsertCondition, null, null, SQLInterface, IdentityInsert, null, null, 0);
        }

        public static int SaveAll(List<T> Items, List<string> MatchFields, SaveOptions saveOptions = SaveOptions.Insert, string InsertCondition = null, string UpdateCondition = null, ISqlInterface SQLInterface = null, bool IdentityInsert = false, SaveAllEventHandler @delegate = null, Hashtable delegateParameters = null)
        {
            return SaveAll(Items, MatchFields, saveOptions, InsertCondition, UpdateCondition, null, SQLInterface, IdentityInsert, @delegate, delegateParameters, 0);
        }

        /// <summary>
        /// Saves just this object through SaveAll, matched on its own key with SaveOptions.Update;
        /// ClearCache runs afterwards whatever UseCache is set to.
        /// </summary>
        public virtual void Save(ISqlInterface SQLInterface = null)
        {
            List<T> lstItems = new List<T>();
            List<string> lstKeys = new List<string>();
            lstItems.Add((T)this);
            lstKeys.Add((string)this.GetType().GetProperty("_TableKey").GetValue(this));
            SaveAll(lstItems, lstKeys, SaveOptions.Update, SQLInterface);
            ClearCache();
        }

        /// <summary>
        /// Saves all items in list. items will be update or inserted according to filter (if provided) or key fields.
        /// </summary>
        /// <param name="Items">List of T objects to be saved in database</param>
        /// <param name="MatchFields">Fields used to identify matching records in database. Normally system key (ie PK_ID)</param>
        /// <param name="saveOptions">Default Insert. Update and/or Delete and/or Insert</param>
        /// <param name="InsertCondition">WHEN NOT MATCHED AND "InsertCondition"</param>
        /// <param name="UpdateCondition">WHEN MATCHED AND "UpdateCondition"</param>
        /// <param name="DeleteCondition">WHEN NOT MATCHED BY SOURCE AND "DeleteCondition"</param>
        /// <param name="SQLInterface">Database Interface</param>
        /// <param name="IdentityInsert">True-Should set identity key value. False-DB will generate unique value</param>
        public static int SaveAll(List<T> Items, List<string> MatchFields, SaveOptions saveOptions = SaveOptions.Insert, string InsertCondition = null, string UpdateCondition = null, string DeleteCondition = null, ISqlInterface SQLInterface = null, bool IdentityInsert = false, SaveAllEventHandler @delegate = null, Hashtable delegateParameters = null, int ChunkSize = 0)
        {
            // c counts the items submitted in each group, not rows reported by the database; on
            // the delegate path it counts items whose statements were only queued.
            var c = 0;
            Hashtable fields = new Hashtable();
            
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            if (Items.Count > 0)
            {
                List<List<T>> Groups = null;
                // A ChunkSize of 0 or less sends all items as one group; otherwise ChunkBy splits
                // them.
                if (ChunkSize > 0)
                {
                    Groups = Items.ChunkBy<T>(ChunkSize);
                }
                else
                {
                    Groups = new List<List<T>> { Items };
                }

                foreach (var row in Groups)
                {
                    // A clsSqlInterface gets one MERGE statement per group; any other interface
                    // gets a transaction of per-item UPDATE-then-INSERT statements.
                    if (SQLInterface is clsSqlInterface)
                    {
                        //PREPARE TABLE AND KEY VARIABLES
                        string TableName = null;
                        string TableKey = "";
                        Hashtable HashOut = new Hashtable();
                        if (SQLInterface == null)
                            SQLInterface = new clsSqlInterface();

                        if (TableName == null && row != null && row.Count() > 0)
                        {
                            // Table and key names are taken from the group's first item.
                            TableName = (string)row[0].GetType().GetProperty("_TableName").GetValue(row[0]);
                            TableKey = (string)row[0].GetType().GetProperty("_TableKey").GetValue(row[0]);
                        }

                        //-----------INIT VARIABLES
                        string strSql = "";
                        string values = "";
                        var valueList = new ConcurrentBag<string>();

                        //-----------MULTITHREAD VALUES TO STRINGS
                        Parallel.ForEach(row, item =>
                        {
                            // Value tuples are built in parallel and collected in a ConcurrentBag,
                            // so their order in the VALUES list does not follow the list; the
                            // MERGE pairs rows by MatchFields, not by position. IdentityInsert:
                            // true keeps the key in every tuple so it can be matched on.
                            Hashtable fieldsThreaded = item.CreateFieldsHashtable(IdentityInsert: true);
                            string valueString = SQLInterface.CreateFieldValues(fieldsThreaded);
                            valueList.Add("(" + valueString + ")");
                        });

                        //STRING.JOIN IS MUCH QUICKER THAN FOR CYCLE!!!
                        values = String.Join(",", valueList);

                        //CREATE FIELDS LIST
                        fields = row[0].CreateFieldsHashtable(IdentityInsert: true);
                        // The source column list always includes the key, matching the tuples
                        // above; the key is removed only from FieldList, which feeds the INSERT,
                        // unless IdentityInsert is set.
                        string sourceFieldsList = SQLInterface.CreateFieldsList(fields);

                        if (IdentityInsert == false)                           
                            fields.Remove(TableKey);

                        string FieldList = SQLInterface.CreateFieldsList(fields);

                        // Declares a table variable that receives, through the OUTPUT clause
                        // below, each MERGE row's action and the key of the inserted row.
                        strSql = "DECLARE @ACTIONS TABLE (action varchar(10),PK_ID int)\n";
                        // TABLOCK takes a table-level lock on the target for the MERGE.
                        strSql += "MERGE INTO " + TableName + " WITH (TABLOCK) as Target \n";
                        // For two items with columns PK_ID and Name this yields USING (VALUES
                        // (1,'a'),(2,'b')) as Source (PK_ID,Name), with value formatting left to
                        // CreateFieldValues.
                        strSql += "USING (VALUES " + values + ") as Source " + "(" + sourceFieldsList + ") \n";

                        //KEYS
                        strSql += "ON " + String.Join(" and ", MatchFields.Select(x => "(Target." + x + "=Source." + x + " OR (Target." + x + " IS NULL AND Source." + x + " IS NULL))")) + " \n";

                        //CREATE INSERT
                        if ((saveOptions & SaveOptions.Insert) == 0)
                        {
                            // Unqualified names in VALUES (FieldList) refer to the Source columns,
                            // so each new row takes the source values of the FieldList columns;
                            // InsertCondition is appended as raw SQL after AND.
                            strSql += "WHEN NOT MATCHED";
                            if (!string.IsNullOrWhiteSpace(InsertCondition))
                            {
                                strSql += " AND " + InsertCondition;
                            }
                            strSql += " THEN \n INSERT " + "(" + FieldList + ") VALUES (" + FieldList + ")" + "\n";
                        }

                        //CREATE UPDATE
                        if ((saveOptions & SaveOptions.Update) == (SaveOptions.Update))
                        {
                            // The SET list comes from a field table built without IdentityInsert,
                            // so with _IdentityAutomatic true or absent the key is not assigned;
                            // fields Name and Qty give Name=Source.Name,Qty=Source.Qty.
                            // UpdateCondition is appended as raw SQL after AND.
                            fields = row[0].CreateFieldsHashtable();

                            string tableFieldList = "";

                            foreach (var key in fields.Keys)
                            {
                                tableFieldList += key + "=Source." + key + ",";
                            }
                            tableFieldList = tableFieldList.RemoveLast();
                            strSql += "WHEN  MATCHED";
                            if (!string.IsNullOrWhiteSpace(UpdateCondition))
                            {
                                strSql += " AND " + UpdateCondition;
                            }
                            strSql += " THEN \n UPDATE SET " + tableFieldList + "\n";
                        }

                        // OUTPUT writes $action, INSERT or UPDATE, together with inserted.<key>
                        // into @ACTIONS.
                        strSql += "output $action as Action,inserted." + TableKey + " as PK_ID  into @ACTIONS;\n";
                        HashOut.Add("MERGEACTIONS", ""); // FOR OUTPUT

                        //EXECUTE
                        var dsAction = SQLInterface.Generic_Execute(strSql, null, ref HashOut);
                        c += row.Count;

                        // Only a single-item group gets its generated key written back: if the
                        // returned DataSet's first table has exactly one row whose Action,
                        // lower-cased, is insert, its PK_ID is set into the item's _TableKey
                        // property. Larger groups leave keys untouched.
                        if (row.Count == 1)
                        {
                            if (dsAction != null && dsAction.Tables.Count > 0 && dsAction.Tables[0].Rows.Count == 1 && dsAction.Tables[0].Rows[0]["Action"].ToString().ToLower() == "insert")
                                row[0].SetProperty((String)row[0].GetType().GetProperty("_TableKey").GetValue(row[0]), dsAction.Tables[0].Rows[0]["PK_ID"]);
                        }
                    }
                    else
                    {                                    
                        // Each item becomes an UPDATE filtered by MatchFields followed by an
                        // INSERT ... SELECT guarded by WHERE changes() = 0, so the insert runs
                        // only when the preceding update changed no rows; the whole group is
                        // wrapped in BEGIN; and COMMIT;.
                        Hashtable fieldsHash = new Hashtable();
                        Hashtable HashOut = new Hashtable();
                        string strSql = "BEGIN;";
                        // Read through GetProperty, which matches the name ignoring case.
                        string TableName = (string)row[0].GetProperty("_TableName");

                        foreach (T item in row)
                        {
                            // The UPDATE's field table is built with IdentityInsert false, while
                            // the INSERT's below uses the caller's IdentityInsert.
                            fieldsHash = item.CreateFieldsHashtable(null, false);
                            string strUpdSql = SQLInterface.CreateUpdateSql(TableName, fieldsHash, null, null);

                            if (MatchFields.Count > 0)
                            {
                                strUpdSql += " WHERE ";
                                foreach (var match in MatchFields)
                                {
                                    // Each match field is compared as a quoted string with single
                                    // quotes doubled: Code = O'Neil gives " Code='O''Neil' AND ",
                                    // and a null value gives Code=''. The Substring below cuts the
                                    // last four characters, removing the final AND and its
                                    // trailing space.
                                    strUpdSql += string.Format(" {0}='{1}' AND ", match, item.GetProperty(match)?.ToString().Replace("'", "''"));
                                }
                                strUpdSql = strUpdSql.Substring(0, strUpdSql.Length - 4);
                            }
                            strUpdSql += ";";

                            fieldsHash = item.CreateFieldsHashtable(null, IdentityInsert);
                            var strInsertSql = SQLInterface.CreateInsertSql(TableName, fieldsHash, null, ISqlInterface.InsertSqlMode.Select) + " WHERE changes() = 0;";

                            strSql = strSql + strUpdSql + "\n" + strInsertSql + "\n";
                            c++;
                        }
                        strSql += "COMMIT;";

                        // Seeds PK_ID and ROWCOUNT in the output table before the group is
                        // executed or queued.
                        HashOut["PK_ID"] = 0;
                        HashOut.Add("ROWCOUNT", 0);
                        
                        //IF NO DELEGATE PASSED OR NOT REQUIRED ON CALLER
                        if (@delegate == null)
                        {
                            // Without a delegate the group runs synchronously on the calling
                            // thread.
                            SQLInterface.Generic_Execute(strSql, null, ref HashOut);
                        }
                        else //IF DELEGATE PASSED THEN CREATE BACKGROUND TASK
                        {
                            // HashIn carries the field table of the group's last item; the
                            // handler, its parameters and this output table travel with the
                            // Execute object so the callback can pass them on.
                            ISqlInterface.Execute Execution = new ISqlInterface.Execute() {SQLInterface = SQLInterface, HashIn = fieldsHash, HashOut = HashOut, strSql = strSql, commandType = CommandType.Text, ParentDelegate = @delegate, ParentDelegateParameters = delegateParameters };
                            Execution.ExecuteEvent += Execute_ExecuteEvent;

                            // The statement is queued and a thread-pool task dequeues it, so
                            // SaveAll returns before it runs and the outcome arrives only through
                            // the delegate.
                            ISqlInterface.EnqueueExecute(Execution);
                            Task.Run(() =>
                            {                               
                                ISqlInterface.DequeueExecute();
                            });
                        }
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Runs when a queued Execute finishes; casts the stored ParentDelegate back to
        /// SaveAllEventHandler and forwards the result DataSet, output table, caller parameters,
        /// ExecuteResult and error text.
        /// </summary>
        private static void Execute_ExecuteEvent(ISqlInterface.Execute source, ISqlInterface.Execute.ExecuteEventArgs e)
        {
            OnSaveAllEvent((SaveAllEventHandler)source.ParentDelegate,e.retVal, source.HashOut, source.ParentDelegateParameters, e.executeResult, e.error);
        }


        /// <summary>
        /// Receives the outcome of a SaveAll group that ran in the background.
        /// </summary>
        public delegate void SaveAllEventHandler(SaveAllEventArgs e);
        /// <summary>
        /// A null handler makes this a no-op.
        /// </summary>
        private static void OnSaveAllEvent(SaveAllEventHandler SaveAllEvent, DataSet retVal,Hashtable HashOut, Hashtable parameters , ISqlInterface.Execute.ExecuteResult executeResult, string error)
        {
            if (SaveAllEvent != null)
                SaveAllEvent(new SaveAllEventArgs { retVal = retVal, HashOut = HashOut, parameters = parameters, executeResult = executeResult, error = error });
        }

        /// <summary>
        /// Carries a background SaveAll outcome: retVal is the returned DataSet, HashOut the output
        /// table, parameters the caller's delegateParameters, plus the result status and error
        /// text.
        /// </summary>
        public class SaveAllEventArgs : EventArgs
        {
            public DataSet retVal;
            public Hashtable HashOut;
            public Hashtable parameters;
            public ISqlInterface.Execute.ExecuteResult executeResult;
            public string error;
        }

        /// <summary>
        /// SaveAll tests these values with bitwise &amp;.
        /// </summary>
        public enum SaveOptions
        {
            Insert = 0,
            Update = 1,
            Delete = 2
        }

        /// <summary>
        /// Deletes this object's row by key, producing DELETE FROM &lt;_TableName&gt; WHERE
        /// &lt;_TableKey&gt; = '42' for key 42; the output table is passed as null.
        /// </summary>
        public virtual void Delete(ISqlInterface SQLInterface = null)
        {
            Hashtable HashOut = null;
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            SQLInterface.Generic_Execute("DELETE FROM " + (String)CurrentInstance.GetType().GetProperty("_TableName").GetValue(CurrentInstance) + " WHERE " + (String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance) + " = " + QuoteLiteral(GetProperty((String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance))), null, ref HashOut);
            
            if (UseCache)
            {
                ClearCache();
            }
        }

        /// <summary>
        /// Deletes every row of this object's table, since the statement has no WHERE clause.
        /// </summary>
        public virtual void DeleteAll(ISqlInterface SQLInterface = null)
        {
            Hashtable HashOut = new Hashtable();
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            SQLInterface.Generic_Execute("DELETE FROM " + (String)CurrentInstance.GetType().GetProperty("_TableName").GetValue(CurrentInstance), null, ref HashOut);

            if (UseCache)
            {
                ClearCache();
            }
        }

        /// <summary>
        /// tblVersions only
        /// </summary>
        public virtual void MovePrevVersion()
        {
            // Copies this object's current database row into a version table named tblVersions
            // plus the table name without its first three characters, so tblOrders gives
            // tblVersionsOrders, adding ArchivingDate from GetDate(). A table name shorter than
            // three characters makes Substring throw.
            Hashtable HashOut = new Hashtable();
            ISqlInterface SQLInterface = new clsSqlInterface();
            HashOut["PK_ID"] = 0;
            string strSQL = null;
            string TableName = (string)CurrentInstance.GetType().GetProperty("_TableName").GetValue(CurrentInstance);
            string NewTableName = "tblVersions" + TableName.Substring(3);
            // Bracketed list such as [PK_ID],[Name], used on both the INSERT and SELECT sides so
            // the columns line up in the same order.
            string Fields = this.CreateFieldsString();
            strSQL = "INSERT " + NewTableName + " (" + Fields + ",ArchivingDate) SELECT " + Fields + ",GetDate() FROM " + TableName + " WHERE " + (String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance) + " = " + QuoteLiteral(GetProperty((String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance)));

            SQLInterface.Generic_Execute(strSQL, null, ref HashOut);
        }

        /// <summary>
        /// Empty hook for derived types; called after instance writes when UseCache is true, and
        /// always after Save.
        /// </summary>
        public virtual void ClearCache()
        {
        }

        /// <summary>
        /// Formats a value as an SQL string literal: null gives NULL, 42 gives '42', O'Neil gives
        /// 'O''Neil'. Every non-null value is quoted, numbers included.
        /// </summary>
        private static string QuoteLiteral(object value)
        {
            if (value == null)
                return "NULL";
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        /// <summary>
        /// Reads a public static or instance property by name, ignoring case, and returns null when
        /// none matches. With CharEnumAttribute whose Name is true, the enum's number becomes a
        /// char, 65 giving 'A'; with EnumMemberAttribute on the enum type, that attribute's Value
        /// is returned; otherwise the enum value itself.
        /// </summary>
        public object GetProperty(String PropertyName)
        {
            object retVal = null;
            PropertyInfo p = this.GetType().GetProperty(PropertyName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            if (p != null)
            {
                if (p.PropertyType.IsEnum)
                {
                    if (p.PropertyType.GetCustomAttribute<CharEnumAttribute>()?.Name == true)
                        retVal = (char)(int)p.GetValue(this, null);
                    else if (p.PropertyType.GetCustomAttribute<EnumMemberAttribute>() != null)
                        retVal = p.PropertyType.GetCustomAttribute<EnumMemberAttribute>().Value;
                    else
                        retVal = p.GetValue(this, null);
                }
                else
                {
                    retVal = p.GetValue(this, null);
                }
            }
            else
                retVal = null;
            return retVal;
        }

        /// <summary>
        /// Assigns a value to a property found by name, ignoring case, converting it to the
        /// property type; a name with no matching property is ignored.
        /// </summary>
        public void SetProperty(String PropertyName, Object value)
        {
            PropertyInfo p = this.GetType().GetProperty(PropertyName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);

            if (p != null)
            {
                // Null is assigned directly; for a non-nullable value-type property reflection
                // stores that type's default.
                if (value == null)
                {
                    p.SetValue(this, value, null);
                    return;
                }

                // A boolean property needs a boxed bool; any other value makes the cast throw
                // InvalidCastException.
                if (p.PropertyType == typeof(bool?) | p.PropertyType == typeof(bool))
                {
                    if ((bool)value == true)
                        p.SetValue(this, true);
                    else
                        p.SetValue(this, false);
                    return;
                }

                // A TimeSpan going into a DateTime property becomes DateTime.MinValue plus the
                // span, so a TIME of 8:30 becomes 8:30 on DateTime's first day; into any other
                // property type it is assigned unchanged.
                if (value.GetType() == typeof(System.TimeSpan))
                {
                    if (p.PropertyType == typeof(DateTime?) | p.PropertyType == typeof(DateTime))
                        p.SetValue(this, new DateTime().Add(TimeSpan.FromMilliseconds(((TimeSpan)value).TotalMilliseconds)));
                    else
                        p.SetValue(this, value);
                    return;
                }
              
                // Non-nullable targets: enums are handled per their attribute, everything else
                // goes through Convert.ChangeType, such as a decimal column into a double
                // property, and values that cannot convert throw.
                if (Nullable.GetUnderlyingType(p.PropertyType) == null)
                {
                    if (p.PropertyType.IsEnum)
                    {
                        // Char enums take the first character of the value's text as their number:
                        // "A" gives 65 and so the member with value 65. Enums without either
                        // attribute are parsed from text ignoring case.
                        if (p.PropertyType.GetCustomAttribute<CharEnumAttribute>()?.Name == true)
                            p.SetValue(this, Enum.ToObject(p.PropertyType, (ushort)value.ToString().First()), null);
                        else if (p.PropertyType.GetCustomAttribute<EnumMemberAttribute>() != null)
                            p.SetValue(this, Enum.ToObject(p.PropertyType, p.PropertyType.GetCustomAttribute<EnumMemberAttribute>().Value), null);
                        else
                            p.SetValue(this, Enum.Parse(p.PropertyType, value.ToString(), true), null);
                    }
                    else
                        p.SetValue(this, Convert.ChangeType(value, p.PropertyType), null);
                }
                else
                {
                    // Nullable targets convert to the underlying type, such as an int column into
                    // an int? property; nullable enums are parsed from text with case respected.
                    if (Nullable.GetUnderlyingType(p.PropertyType).IsEnum)
                        p.SetValue(this, Enum.Parse(Nullable.GetUnderlyingType(p.PropertyType), value.ToString()), null);
                    else
                        p.SetValue(this, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType)), null);
                }
            }
        }

        /// <summary>
        /// Copies a DataRow into this object: each column whose name, with spaces removed, is in
        /// RecordFieldName (ignoring case) or starts with "__" is assigned through SetProperty,
        /// with DBNull becoming null. A column "Unit Price" fills property UnitPrice; unmatched
        /// columns are skipped.
        /// </summary>
        public void SetPropertiesFromDataRow(DataRow DR)
        {
            int i = 0;
            String Propiedad = null;
            List<string> RecordFieldName = (List<string>)CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(CurrentInstance);
            for (i = 0; i <= DR.Table.Columns.Count - 1; i += 1)
            {
                if (!DR.Table.Columns[i].IsDBNull())
                {
                    Propiedad = DR.Table.Columns[i].ColumnName.Replace(" ", "");
                    if (RecordFieldName.Contains(Propiedad, StringComparer.OrdinalIgnoreCase) || Propiedad.StartsWith("__", StringComparison.Ordinal))
                    {
                        if (!DR[i].IsDBNull())
                            this.SetProperty(Propiedad, DR[i]);
                        else
                            this.SetProperty(Propiedad, null);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the next row from the reader into Obj, using this object's RecordFieldName with
        /// case-sensitive name matching; returns false when no row remains. The reader is closed
        /// unless CloseDR is false.
        /// </summary>
        internal bool SetProperties(dynamic Obj, SqlDataReader DR, bool CloseDR = true)
        {
            bool retVal = false;
            List<string> RecordFieldName = (List<string>)this.CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(this.CurrentInstance);

            if (DR.Read())
            {
                int i = 0;
                for (i = 0; i <= DR.FieldCount - 1; i += 1)
                {
                    if (!DR[i].IsDBNull())
                    {
                        if (RecordFieldName.Contains(DR.GetName(i).Replace(" ", "")))
                        {
                            if (!DR[i].IsDBNull())
                                Obj.SetProperty(DR.GetName(i).Replace(" ", ""), DR[i]);
                            else
                                Obj.SetProperty(DR.GetName(i).Replace(" ", ""), null);
                        }
                    }
                }
                retVal = true;
            }
            else
            {
                retVal = false;
            }
            if (CloseDR)
                DR.Close();
            return retVal;
        }

        /// <summary>
        /// Builds the column/value table used by the save methods: one entry per RecordFieldName
        /// name with its GetProperty value, added into ActualHashtable when one is given. Adding a
        /// name the table already holds throws ArgumentException.
        /// </summary>
        protected Hashtable CreateFieldsHashtable(Hashtable ActualHashtable = null, bool IdentityInsert = false)
        {
            if(ActualHashtable == null)
            {
                ActualHashtable = new Hashtable();
            }
            foreach (string item in (List<string>)CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(CurrentInstance))
            {
                ActualHashtable.Add(item, this.GetProperty(item));
            }

            //IF NOT ADD_WITH_KEY OR UPDATE DELETE KEY FROM PARAMS
            PropertyInfo identityAutomaticProperty = CurrentInstance.GetType().GetProperty("_IdentityAutomatic");
            // A type without _IdentityAutomatic is treated as having a database-generated key.
            bool identityAutomatic = true;
            if(identityAutomaticProperty!= null)
            {
                identityAutomatic = (bool)identityAutomaticProperty.GetValue(CurrentInstance);
            }
            
            // The key is removed unless the type marks keys as not automatic or the caller asks
            // for IdentityInsert; an automatic key with IdentityInsert false drops, for example,
            // PK_ID.
            if (identityAutomatic == true && IdentityInsert == false)
            {                
                ActualHashtable.Remove((String)CurrentInstance.GetType().GetProperty("_TableKey").GetValue(CurrentInstance));
            }
                
            return ActualHashtable;
        }

        /// <summary>
        /// Joins bracketed field names with Separator: fields Id and Name give [Id],[Name]. An
        /// empty field list makes the Substring length negative and throws.
        /// </summary>
        public string CreateFieldsString(string Separator = ",")
        {
            var retVal = "";

            foreach (string item in (List<string>)CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(CurrentInstance))
                retVal = retVal + "["+item + "]" + Separator;


            retVal = retVal.Substring(0, retVal.Length - Separator.Length);
            return retVal;
        }

        /// <summary>
        /// If the RecordFieldName property returns null it gets a new list, and an empty list is
        /// filled from the runtime type's public properties. The lock keeps concurrent
        /// constructions from filling a shared list twice.
        /// </summary>
        public clsTable()
        {
            CurrentInstance = this;
            lock (locker)
            {
                if (CurrentInstance.GetType().GetProperty("RecordFieldName", BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).GetValue(CurrentInstance) == null)
                {
                    CurrentInstance.GetType().GetProperty("RecordFieldName", BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).SetValue(CurrentInstance, new List<string>());
                }

                if (((List<string>)CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(CurrentInstance)).Count == 0)
                {
                    PropertyInfo[] datos = CurrentInstance.GetType().GetProperties();
                    foreach (PropertyInfo Item in datos)
                    {
                        // Metadata properties such as _TableName and _TableKey fall under the
                        // underscore rule, so they never become columns.
                        if (Item.Name.Substring(0, 1) != "_" & !Item.Name.Equals("Properties", StringComparison.OrdinalIgnoreCase) & !Item.Name.Equals("RecordFieldName", StringComparison.OrdinalIgnoreCase))
                        {
                            ((List<string>)CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(CurrentInstance)).Add(Item.Name);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Builds a projection text with one Convert expression per field; an Int32 field Qty gives
        /// Convert.ToInt32(it["Qty"]) as Qty, and nullable types use their underlying type.
        /// DateTime fields add nothing, and any type other than Boolean, DateTime, Double, Int32 or
        /// String throws.
        /// </summary>
        public string CreateDynamicProperties()
        {
            string retVal = null;
            retVal = "";
            String ValorPropiedad = null;
            int cont = 0;

            foreach (string item in (List<string>)CurrentInstance.GetType().GetProperty("RecordFieldName").GetValue(CurrentInstance))
            {
                if (Nullable.GetUnderlyingType(this.GetType().GetProperty(item, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.Instance).PropertyType) != null)
                    ValorPropiedad = Nullable.GetUnderlyingType(this.GetType().GetProperty(item, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).PropertyType).ToString();
                else
                    ValorPropiedad = this.GetType().GetProperty(item, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).PropertyType.ToString();

                switch (ValorPropiedad)
                {
                    case "System.Boolean":
                        retVal = retVal + "Convert.ToBoolean(iif(it[\"" + item + "\"]==null,1,0)) as " + item + ",";
                        break;
                    case "System.DateTime":
                        break;
                    case "System.Double":
                        retVal = retVal + "Convert.ToDouble(it[\"" + item + "\"]) as " + item + ",";
                        break;
                    case "System.Int32":
                        retVal = retVal + "Convert.ToInt32(it[\"" + item + "\"]) as " + item + ",";
                        break;
                    case "System.String":
                        retVal = retVal + "Convert.ToString(it[\"" + item + "\"]) as " + item + ",";
                        break;
                    default:
                        throw new Exception("Convert Type Not FOUND: " + ValorPropiedad);
                }

                // Stops once 24 fields have been examined, DateTime ones included.
                cont += 1;
                if (cont > 23)
                    break;
            }
            // Drops the trailing comma; if no expression was added the string is empty and
            // Substring throws.
            return retVal.Substring(0, retVal.Length - 1);
        }

        /// <summary>
        /// Shallow copy through MemberwiseClone: no constructor runs and reference-typed properties
        /// are shared with the source.
        /// </summary>
        public T Clone()
        {
            return (T)this.MemberwiseClone();
        }

        /// <summary>
        /// Hands the DataTable to the interface's BulkInsert; a null TableName is taken from the
        /// _TableName of a fresh T.
        /// </summary>
        public static void BulkInsert(DataTable dt, String TableName, clsSqlInterface SQLInterface = null)
        {
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            if (TableName == null)
            {
                object item = clsTable<T>.CreateNewInstance();
                TableName = (String)item.GetType().GetProperty("_TableName").GetValue(item);
            }

            SQLInterface.BulkInsert(dt, TableName);
        }

        /// <summary>
        /// Returns an empty DataTable carrying the table's columns by reading SELECT TOP 1 * and
        /// clearing its rows; a null TableName is taken from a fresh T.
        /// </summary>
        public static DataTable GetDataTableStructure(String TableName, clsSqlInterface SQLInterface = null)
        {
            if (TableName == null)
            {
                object item = clsTable<T>.CreateNewInstance();
                TableName = (String)item.GetType().GetProperty("_TableName").GetValue(item);
            }

            string strSql = "SELECT TOP 1 * FROM " + TableName;
            if (SQLInterface == null)
                SQLInterface = new clsSqlInterface();

            var dsResult = SQLInterface.Generic_DsRead(strSql);
            dsResult.Tables[0].Clear();
            return dsResult.Tables[0];
        }
        /// <summary>
        /// Static per closed type T, so it holds the derived class's own name.
        /// </summary>
        protected static string className = typeof(T).Name;
    }
}
