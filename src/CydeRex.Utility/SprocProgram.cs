/*
 * Runs one stored procedure named by the -p argument and turns the outcome into an exit code. Main
 * picks the connection string, using the DW one only when -c is "dw" in any case. It calls
 * AcquireMutex with the procedure name and returns -1 when that fails. DoWork then runs the
 * procedure and logs server messages through cn_InfoMessage. Any exception returns -1.
 */
using CTS.Data;
using NLog;
using System;
using System.Data;
using System.Data.SqlClient;

namespace CydeRex
{
	class SprocProgram
	{
		static Logger _log = LogManager.GetCurrentClassLogger();

		static string _sprocName = string.Empty;

		static string _connName = string.Empty;

		static int Main(string[] args)
		{
			try
			{
				using (ConsoleApp app = new ConsoleApp(args))
				{
					// A missing -p prints usage but still exits with 0.
					if (app.CommandLineParser.Params.Count == 0 || !app.CommandLineParser.Params.ContainsKey("p"))
					{
						Console.WriteLine("USAGE: SprocRun -p proc [-c dw]");
						return 0;
					}

					_sprocName = app.CommandLineParser.Params["p"];

					if (!app.AcquireMutex(_sprocName)) return -1;

					string connectString = App.Instance.Connection.AppConnectString;

					if (app.CommandLineParser.Params.ContainsKey("c"))
					{
						_connName = app.CommandLineParser.Params["c"];

						if (_connName.ToLower() == "dw") connectString = App.Instance.Connection.DwConnectString;
					}

					DoWork(connectString);

					return 0;
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Handle(ex, null);

				return -1;
			}
		}

		private static void DoWork(string connectString)
		{
			using (SqlConnection cn = new SqlConnection(connectString))
			{
				cn.Open();

				SqlHelper.SetContextInfo(cn, _sprocName, "via SprocRun");

				// The handler is attached before execution so messages raised while the procedure
				// runs reach the log.
				cn.InfoMessage += new SqlInfoMessageEventHandler(cn_InfoMessage);

				using (SqlCommand cmd = new SqlCommand(_sprocName, cn))
				{
					// Zero removes the timeout, so long procedures are never cut off.
					cmd.CommandTimeout = 0;
					cmd.CommandType = CommandType.StoredProcedure;

					_log.Debug(string.Format("executing {0}", _sprocName));

					Int32 rows = cmd.ExecuteNonQuery();

					_log.Info(string.Format("result: {0:g0}", rows));
				}
			}
		}

		static void cn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			if (e.Errors.Count > 0)
			{
				foreach (SqlError error in e.Errors)
				{
					// Class 0 messages log only the message text, since the format uses just item
					// 4. Higher classes log as errors with every field.
					if (error.Class == 0) _log.Info(string.Format("{4}", error.Class, error.Number, error.State, error.Source, error.Message));
					else _log.Error(string.Format("{4} (Class:{0} Number:{1}, State:{2}, Source:{3})", error.Class, error.Number, error.State, error.Source, error.Message));
				}
			}
		}
	}
}
