/*
 * Implements the data-access contract for SQL Server over one SqlConnection per instance, which
 * each command opens when needed and closes afterwards. Generic_Execute appends a trailing SELECT
 * that fills an output parameter or returns merge actions, then hands the SQL to Generic_DsRead.
 * Generic_DsRead maps Hashtable entries to @-prefixed parameters, fills a DataSet and copies
 * output values back into the caller's table. The Create methods build INSERT, UPDATE, MERGE and
 * field lists as literal SQL text from a Hashtable, and BulkInsert and BulkCopy load a DataTable
 * with SqlBulkCopy.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Configuration;

namespace CyveNor.Data
{
	public class clsSqlInterface : ISqlInterface
	{
		private string m_strFullConnectionString;
		/// <summary>
		/// Shared by every call on this instance, so concurrent calls on the same instance share
		/// one connection and its open or closed state.
		/// </summary>
		private SqlConnection m_cn;
		public SqlConnection SqlConnection
		{
			get { return m_cn; }
		}

		/// <summary>
		/// Command timeout in seconds, applied to every command built by Generic_DsRead.
		/// </summary>
		public override int Timeout { get; set; } = 60;

		/// <summary>
		/// Reads the "ConnectionString" entry from the configuration helper when it is set, and
		/// otherwise from the application config file.
		/// </summary>
		public clsSqlInterface()
		{
			if (EvriTia.Web.ConfigurationHelper.Configuration != null)
				m_strFullConnectionString = EvriTia.Web.ConfigurationHelper.Configuration.GetConnectionString("ConnectionString");
			else
				m_strFullConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
			m_cn = new SqlConnection(m_strFullConnectionString);
		}

		public clsSqlInterface(string ConnectionString)
		{
			m_strFullConnectionString = ConnectionString;
			m_cn = new SqlConnection(m_strFullConnectionString);
		}

		public static ISqlInterface NewIfNull(ISqlInterface sqlInterface, string connString)
		{
			if (sqlInterface == null)
				return new clsSqlInterface(connString);
			return sqlInterface;
		}

		public override DataSet Generic_DsRead(string ProcName, Hashtable HashIn, CommandType SqlCommandType = CommandType.StoredProcedure)
		{
			// A null output table skips all output parameter handling.
			Hashtable HashInOut = null;
			return Generic_DsRead(ProcName, HashIn, ref HashInOut, SqlCommandType);
		}

		/// <summary>
		/// Esegue una stored procedure e restituisce il DataSet
		/// </summary>
		public override DataSet Generic_DsRead(string ProcName, Hashtable HashIn, ref Hashtable HashOut, CommandType SqlCommandType = CommandType.StoredProcedure)
		{
			SqlCommand cmd = null;
			SqlDataAdapter sqlDA = new SqlDataAdapter();
			SqlParameter sPar = null;
			cmd = new SqlCommand(ProcName);
			cmd.CommandType = SqlCommandType;
			cmd.CommandTimeout = Timeout;

			//aggiungiamo i parametri in ingresso
			if (HashIn != null)
			{
				//controlla dato per dato:
				foreach (string strKey in HashIn.Keys)
				{
					//di ogni data controlla se SQLDBNull
					//s/numero/data/carattere
					if (HashIn[strKey] is DateTime)
					{
						// DateTime.MinValue is treated as an unset date and sent as SQL NULL.
						if ((DateTime)HashIn[strKey] != DateTime.MinValue)
							sPar = new SqlParameter("@" + strKey, HashIn[strKey]);
						else
							sPar = new SqlParameter("@" + strKey, DBNull.Value);
					}
					else
					{
						// Keys must be strings; each becomes a parameter named after it with an @
						// prefix, e.g. "Id" becomes @Id.
						sPar = new SqlParameter("@" + strKey, HashIn[strKey]);
					}
					sPar.Direction = ParameterDirection.Input;
					cmd.Parameters.Add(sPar);
				}
			}

			//aggiungiamo i parametri in uscita
			if (HashOut != null)
			{
				foreach (string strKey in HashOut.Keys)
				{
					// A null output value is replaced by an empty string so the parameter still
					// gets a type. Size 1000 sets the size of every output parameter.
					if (HashOut[strKey] != null)
						sPar = new SqlParameter("@" + strKey, HashOut[strKey]);
					else
						sPar = new SqlParameter("@" + strKey, "");
					sPar.Size = 1000;
					sPar.Direction = ParameterDirection.InputOutput;
					cmd.Parameters.Add(sPar);
				}
			}
			// The connection is opened before the try, so a failed open is thrown without sending
			// the error mail.
			if (m_cn.State != ConnectionState.Open)
				m_cn.Open();

			DataSet ds = new DataSet();
			try
			{
				//prepariamo la stored procedure
				cmd.Connection = m_cn;
				//attacchiamo la stored procedure alla dataadapter
				sqlDA.SelectCommand = cmd;

				// Fill runs the command. Output parameter values are read only after it returns,
				// once all result sets have been consumed.
				sqlDA.Fill(ds);
				sqlDA.Dispose();

				//marshaling dei parametri in uscita: prendiamo i valori di uscita e
				//li passiamo alla hashtable output
				if (HashOut != null)
				{
					// Keys are copied first because assigning into a Hashtable while enumerating
					// its Keys invalidates the enumerator.
					foreach (string strKey in HashOut.Keys.Cast<string>().ToList())
					{
						HashOut[strKey] = cmd.Parameters["@" + strKey].Value;
					}
				}
			}
			catch (Exception ex)
			{
				// Sends an error mail and rethrows the original exception; the finally block still
				// closes the connection.
				EvriTia.clsMail.SendErrorMail(ex, "errors@mail.example", "errors@mail.example", false);
				throw;
			}
			finally
			{
				// Closes the connection even when it was already open before this call.
				m_cn.Close();
			}

			return ds;
		}

		public override string CreateFieldValues(Hashtable HashIn)
		{
			string strFieldValues = null;
			System.Globalization.CultureInfo MyCultureInfo = CultureInfo.GetCultureInfo("en-US");

			strFieldValues = "";
			// Values are emitted in the Hashtable's enumeration order, which matches the order
			// CreateFieldsList uses for the same unchanged table.
			foreach (string strKey in HashIn.Keys)
			{
				if (HashIn[strKey] == null)
				{
					strFieldValues += "NULL,";
				}
				else if (HashIn[strKey].GetType() == typeof(DateTime))
				{
					strFieldValues = strFieldValues + "'" + UtilitiesData.ConvertDateTime((DateTime)HashIn[strKey]) + "',";
				}
				else if (UtilitiesData.IsNumericType(HashIn[strKey].GetType()))
				{
					// Numbers go through double and en-US formatting inside quotes, e.g. 1234.5m
					// becomes '1234.5' whatever the thread culture.
					strFieldValues = strFieldValues + "'" + Convert.ToDouble(HashIn[strKey]).ToString(MyCultureInfo.NumberFormat).Replace("'", "''") + "',";
				}
				else if (HashIn[strKey] is byte[])
				{
					// Binary values become a hex literal, e.g. bytes 0x0A and 0xFF give 0x0AFF.
					strFieldValues = strFieldValues + "0x" + string.Join("", ((byte[])HashIn[strKey]).Select(n => n.ToString("X2"))) + ",";
				}
				else
				{
					// Strings become Unicode literals with single quotes doubled, e.g. O'Neil
					// gives N'O''Neil'.
					strFieldValues = strFieldValues + "N'" + Convert.ToString(HashIn[strKey]).Replace("'", "''") + "',";
				}
			}
			// Drops the trailing comma. An empty table leaves an empty string here, and Remove(-1)
			// then throws ArgumentOutOfRangeException.
			strFieldValues = strFieldValues.Remove(strFieldValues.Length - 1);
			return strFieldValues;
		}

		public override string CreateFieldsList(Hashtable HashIn)
		{
			return string.Join(",", HashIn.Keys.Cast<string>().Select(QuoteName));
		}

		private static string QuoteName(string name)
		{
			// Brackets the name and doubles any closing bracket, e.g. a]b becomes [a]]b].
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Builds a MERGE that inserts the given row only when no target row matches it on every
		/// column in MatchFields; rows that match are left unchanged.
		/// </summary>
		public string CreateMergeSql(string _TableName, Hashtable HashIn, List<string> MatchFields, string TableKey = null)
		{
			string strFieldsList = "(" + CreateFieldsList(HashIn) + ")";
			string strFieldValues = "(" + CreateFieldValues(HashIn) + ")";
			string strSql = "";
			strSql = "MERGE INTO " + _TableName + " as Target \n";
			strSql = strSql + "USING (VALUES " + strFieldValues + ") as Source " + strFieldsList + " \n";
			// Each match field counts as equal when both sides hold the same value or both are
			// NULL, e.g. Code gives (Target.Code=Source.Code OR (Target.Code IS NULL AND
			// Source.Code IS NULL)). Match field names are inserted without bracket quoting.
			strSql = strSql + "ON " + string.Join(" and ", MatchFields.Select(x => "(Target." + x + "=Source." + x + " OR (Target." + x + " IS NULL AND Source." + x + " IS NULL))")) + " \n";

			strSql += "WHEN NOT MATCHED THEN \n";
			// The second column list refers to the columns of the Source alias, so the inserted
			// values are the row given in USING.
			strSql = strSql + "INSERT " + strFieldsList + " VALUES " + strFieldsList + ";\n";
			return strSql;
		}

		public override string CreateInsertSql(string _TableName, System.Collections.Hashtable HashIn, string TableKey = null, ISqlInterface.InsertSqlMode insertSqlModel = ISqlInterface.InsertSqlMode.Values)
		{
			string strSql = null;
			string strFieldsList = CreateFieldsList(HashIn);
			string strFieldValues = CreateFieldValues(HashIn);

			//se si vuole ottenere la chiave appena inserita
			strSql = "INSERT INTO " + _TableName + "(" + strFieldsList + ") ";
			// OUTPUT INSERTED.key sits between the column list and the values, so running the
			// statement returns the new key as a result set.
			if (TableKey != null)
			{
				strSql = strSql + " output INSERTED." + TableKey;
			}
			if (insertSqlModel == ISqlInterface.InsertSqlMode.Values)
			{
				strSql = strSql + " VALUES(" + strFieldValues + ")";
			}else
			{
				// Select mode yields INSERT INTO t(cols) SELECT v1,v2, which inserts one row from
				// literal values.
				strSql = strSql + " SELECT " + strFieldValues;
			}

			return strSql;
		}

		/// <summary>
		/// Builds UPDATE table SET pairs WHERE key='id', with single quotes stripped from the id.
		/// For example, PK_NAME Id and PK_ID 42 give WHERE Id='42'. The SET list comes from
		/// CreateFieldsPair in update mode.
		/// </summary>
		public override string CreateUpdateSql(string _TableName, System.Collections.Hashtable HashIn, string PK_NAME, object PK_ID)
		{
			string strSql = null;
			string strFieldsPair = null;

			//crea fields_pair
			strFieldsPair = CreateFieldsPair(HashIn, "Update");

			//Creiamo la Query costruita sulla base dei dati inseriti
			strSql = "UPDATE " + _TableName + " SET " + strFieldsPair + " WHERE " + PK_NAME + "='" + PK_ID.ToString().Replace("'", "") + "'";
			return strSql;
		}

		/// <summary>
		/// Joins bracketed column names with their values, formatted as in CreateFieldValues, in
		/// the Hashtable's enumeration order.
		/// </summary>
		public static string CreateFieldsPair(Hashtable HashIn, string UpdateOrWhere = "Update")
		{
			string strFieldsPair = null;
			string AndSep = "";
			string Condition = "";
			System.Globalization.CultureInfo MyCultureInfo = CultureInfo.GetCultureInfo("en-US");

			// Update mode joins pairs with commas and writes NULL as =NULL. Where mode joins with
			// AND and writes NULL as IS NULL, while non-null values use = in both modes. Any other
			// mode leaves both strings empty, so the pairs run together with no separator.
			switch (UpdateOrWhere.ToLower())
			{
				//Solitamente crea l'update fields_pair LIKE campo_1=valore_1,campo_2=valore_2,campo_3=valore_3
				case "update":
					AndSep = ",";
					Condition = "=";
					break;
				//Solitamente crea la where fields_pair LIKE WHERE campo_1=valore_1 and campo_2=valore_2 and campo_3=valore_3
				case "where":
					AndSep = " AND ";
					Condition = " IS "; //"=" impedisce la compatibilita' con i null
					break;
			}
			strFieldsPair = "";
			foreach (string strKey in HashIn.Keys)
			{
				if (HashIn[strKey] == null)
				{
					strFieldsPair = strFieldsPair + QuoteName(strKey) + Condition + "NULL" + AndSep;
				}
				else if (HashIn[strKey].GetType() == typeof(DateTime))
				{
					strFieldsPair = strFieldsPair + QuoteName(strKey) + "='" + UtilitiesData.ConvertDateTime((DateTime)HashIn[strKey]) + "'" + AndSep;
				}
				else if (UtilitiesData.IsNumericType(HashIn[strKey].GetType()))
				{
					strFieldsPair = strFieldsPair + QuoteName(strKey) + "='" + Convert.ToDouble(HashIn[strKey]).ToString(MyCultureInfo.NumberFormat).Replace("'", "''") + "'" + AndSep;
				}
				else if (HashIn[strKey] is byte[])
				{
					strFieldsPair = strFieldsPair + QuoteName(strKey) + "=0x" + string.Join("", ((byte[])HashIn[strKey]).Select(n => n.ToString("X2"))) + AndSep;
				}
				else
				{
					strFieldsPair = strFieldsPair + QuoteName(strKey) + "=N'" + Convert.ToString(HashIn[strKey]).Replace("'", "''") + "'" + AndSep;
				}
			}
			// Trims the final separator. For example, {A=1, B=null} gives [A]='1',[B]=NULL in
			// update mode and [A]='1' AND [B] IS NULL in where mode, with the order following the
			// Hashtable.
			strFieldsPair = strFieldsPair.Remove(strFieldsPair.Length - AndSep.Length);
			return strFieldsPair;
		}

		/// <summary>
		/// Writes all rows of TB in one transaction on the shared connection, committing only when
		/// the whole copy succeeds and rolling back otherwise. The connection is closed afterwards
		/// only if this method opened it.
		/// </summary>
		public void BulkInsert(DataTable TB, string _TableName)
		{
			bool connOpened = false;
			if (m_cn.State != ConnectionState.Open)
			{
				connOpened = true;
				m_cn.Open();
			}
			using SqlTransaction oTransaction = m_cn.BeginTransaction();

			try
			{
				//Crea un istanza di SqlBulkCopy
				using SqlBulkCopy bulkInsert = new SqlBulkCopy(m_cn, SqlBulkCopyOptions.Default, oTransaction);

				//Specifica il nome della tabella di destinazione sul server.
				bulkInsert.DestinationTableName = _TableName;

				//Scrive il contenuto della DataTable fornita sulla tabella di destinazione.
				bulkInsert.WriteToServer(TB);

				oTransaction.Commit();
			}
			catch (Exception ex)
			{
				oTransaction.Rollback();
				throw ex;
			}
			finally
			{
				if (connOpened)
					m_cn.Close();
			}
		}

		public override DataSet Generic_Execute(string ProcName, Hashtable HashIn, ref Hashtable HashOut, CommandType commandType = CommandType.StoredProcedure)
		{
			string inOutType = "scalar";
			if (HashOut != null)
			{
				// ROWCOUNT takes precedence over MERGEACTIONS when both keys are present.
				if (HashOut.ContainsKey("ROWCOUNT"))
					inOutType = "rowcount";
				else if (HashOut.ContainsKey("MERGEACTIONS"))
					inOutType = "merge";

				switch (inOutType)
				{
					case "rowcount":
						// @@ROWCOUNT here holds the row count of the caller's last statement, and
						// it is copied into the ROWCOUNT output parameter.
						ProcName += ";SELECT @ROWCOUNT= @@ROWCOUNT;";
						break;
					case "merge":
						// Returns the rows of the @ACTIONS table variable as an extra result set,
						// so the SQL text must declare @ACTIONS for the batch to run.
						ProcName += ";SELECT * FROM @ACTIONS";
						break;
					default:
						// When neither key is present, the identity from the caller's INSERT is
						// returned in PK_ID, which is added with an initial value of 0 when
						// absent.
						ProcName += ";SELECT @PK_ID=SCOPE_IDENTITY();";
						if (!HashOut.ContainsKey("PK_ID"))
							HashOut.Add("PK_ID", 0);
						break;
				}
			}

			// Runs the combined batch as text.
			return Generic_DsRead(ProcName, HashIn, ref HashOut, CommandType.Text);
		}

		/// <summary>
		/// Uses its own connection built from the stored string instead of the shared one, with a
		/// table lock and batches of 10000 rows. Timeout here is the bulk copy timeout in seconds.
		/// </summary>
		public void BulkCopy(System.Data.DataTable DT, string _TableName, int Timeout = 60)
		{
			using SqlBulkCopy b = new SqlBulkCopy(m_strFullConnectionString, SqlBulkCopyOptions.TableLock);
			b.DestinationTableName = _TableName;
			b.BulkCopyTimeout = Timeout;
			b.BatchSize = 10000;
			b.WriteToServer(DT);
		}
	}
}
