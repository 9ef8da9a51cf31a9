/*
 * Defines the abstract data-access contract and a process-wide background queue for SQL commands.
 * Callers build an Execute with its target interface, SQL text, command type and parameter tables,
 * and pass it to EnqueueExecute. A long-running DequeueExecute call then drains the shared static
 * queue, runs each item through Generic_Execute and reports the outcome through that item's
 * ExecuteEvent. Failed items go back to the tail of the queue until their error budget is spent.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CyveNor.Data
{
	public abstract class ISqlInterface
	{
		/// <summary>
		/// Shared by every instance and thread; ConcurrentQueue lets producers enqueue while
		/// DequeueExecute drains, with no extra locking.
		/// </summary>
		public static ConcurrentQueue<Execute> executeQueue { get; set; } = new ConcurrentQueue<Execute>();
		/// <summary>
		/// Taken only through Monitor.TryEnter, so at most one thread drains the queue at a time; a
		/// second caller returns at once instead of waiting.
		/// </summary>
		static object DequeueExecuteLock = new object();

		public class Execute
		{
			/// <summary>
			/// Must be set before the item is enqueued, because DequeueExecute calls
			/// Generic_Execute on it. A null here throws inside the try and counts as a failed
			/// attempt.
			/// </summary>
			internal ISqlInterface SQLInterface;
			/// <summary>
			/// Counts failed attempts. With maxErrors at 10, an item runs at most 11 times before
			/// the KO event fires.
			/// </summary>
			internal int errorCount = 0;
			internal Delegate ParentDelegate;
			internal Hashtable ParentDelegateParameters;

			public event ExecuteEventHandler ExecuteEvent;
			internal void OnExecuteEvent(DataSet retVal, ExecuteResult executeResult, string error)
			{
				ExecuteEvent?.Invoke(this, new ExecuteEventArgs { retVal = retVal, executeResult = executeResult, error = error });
			}

			public class ExecuteEventArgs : EventArgs
			{
				public DataSet retVal;
				public ExecuteResult executeResult;
				public string error;
			}
			public delegate void ExecuteEventHandler(Execute source, ExecuteEventArgs e);
			public enum ExecuteResult { OK, KO }

			internal Hashtable HashIn = new Hashtable();
			/// <summary>
			/// The field itself is passed by ref to Generic_Execute, so output parameter values
			/// come back into this same table, where event handlers can read them.
			/// </summary>
			internal Hashtable HashOut = new Hashtable();

			internal string strSql = "";
			internal CommandType commandType = CommandType.Text;
			internal int maxErrors = 10;
		}

		public enum InsertSqlMode { Values, Select }

		public abstract int Timeout { get; set; }
		public abstract DataSet Generic_Execute(string ProcName, Hashtable HashIn, ref Hashtable HashOut, CommandType commantType = CommandType.StoredProcedure);
		public abstract DataSet Generic_DsRead(string ProcName, Hashtable HashIn, CommandType commandType = CommandType.StoredProcedure);
		/// <summary>
		/// Runs strSql as plain text with no input or output parameters.
		/// </summary>
		public DataSet Generic_DsRead(string strSql)
		{
			return Generic_DsRead(strSql, null, CommandType.Text);
		}
		public abstract DataSet Generic_DsRead(string ProcName, Hashtable HashIn, ref Hashtable HashOut, CommandType SqlCommandType = CommandType.StoredProcedure);
		public abstract string CreateUpdateSql(string _TableName, Hashtable HashIn, string PK_NAME, object PK_ID);
		public abstract string CreateInsertSql(string _TableName, Hashtable HashIn, string TableKey = null, ISqlInterface.InsertSqlMode insertSqlModel = ISqlInterface.InsertSqlMode.Values);
		public abstract string CreateFieldValues(Hashtable HashIn);
		public abstract string CreateFieldsList(Hashtable HashIn);

		/// <summary>
		/// Returns the given interface unchanged, or a new SQL Server implementation built on
		/// connString when it is null.
		/// </summary>
		public static ISqlInterface NewSqlIfNull(ISqlInterface sqlInterface, string connString)
		{
			if (sqlInterface == null)
				return new clsSqlInterface(connString);
			return sqlInterface;
		}
		/// <summary>
		/// Does nothing here; implementations may override it to attach a log.
		/// </summary>
		public virtual void EnableLogging(EvriTia.clsFileLog log) { }

		/// <summary>
		/// Permette di eseguire query sincrone a scelta dell'utente in un'altra tread
		/// destra asincrona e non blocca il metodo chiamante
		/// </summary>
		/// <param name="execute">METTERE IN HashOut anche il campo "ROWCOUNT"</param>
		public static void EnqueueExecute(Execute execute)
		{
				executeQueue.Enqueue(execute);
		}
		/// <summary>
		/// Metodo che dove essere implementato con un thread permanente sul processo chiamante
		/// es. Task.Run(()=>DataAccess.ISqlInterface.DequeueExecute());
		/// </summary>
		public static void DequeueExecute()
		{
			if (Monitor.TryEnter(DequeueExecuteLock))
			{
				if (Thread.CurrentThread.Name == null)
					Thread.CurrentThread.Name = "DequeueExecute";
				Execute execute = null;
				DataSet retVal = null;

				try
				{
					//se riesci a prendere un valore eseguilo
					while (executeQueue.TryDequeue(out execute))
					{
						try
						{
							retVal = execute.SQLInterface.Generic_Execute(execute.strSql, execute.HashIn, ref execute.HashOut, execute.commandType);
						}
						catch (Exception ex)
						{
							// Retries by putting the item back at the tail, so other queued items
							// run between its attempts.
							if (execute.errorCount < execute.maxErrors)
							{
								execute.errorCount++;
								executeQueue.Enqueue(execute);
								// With the default budget of 10 retries, a lone failing item
								// therefore spends at least about 5 seconds before its KO event.
								if (executeQueue.Count == 1)//se c'è solo un elemento rischio un ciclo continuo con errori quindi fermo
									Thread.Sleep(500);
							}
							else
							{
								execute.OnExecuteEvent(null, Execute.ExecuteResult.KO, ex.ToString());
							}
							continue;
						}
						// Reached only on success. retVal is the DataSet from Generic_Execute and
						// the error text is empty.
						execute.OnExecuteEvent(retVal, Execute.ExecuteResult.OK, "");
					}
				}
				finally
				{
					Monitor.Exit(DequeueExecuteLock);
				}
				//un elemento accodato mentre il lock veniva rilasciato non resta in coda
				if (!executeQueue.IsEmpty)
					Task.Run(() => DequeueExecute());
			}
		}
	}
}
