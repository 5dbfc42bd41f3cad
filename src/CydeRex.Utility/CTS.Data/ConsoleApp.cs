/*
 * Sets up a console tool: constructing ConsoleApp routes NLog output to the console and parses
 * "-name value" arguments. AcquireMutex tries to take a machine-wide named mutex without waiting,
 * and Dispose releases it. App.Instance holds connection strings read from environment variables,
 * and ExceptionHandler logs errors through the configured logger.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

namespace CTS.Data
{
	class ConsoleApp : IDisposable
	{
		Mutex _mutex;

		public CommandLineParser CommandLineParser;

		public ConsoleApp(string[] args)
		{
			LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToConsole());
			CommandLineParser = new CommandLineParser(args);
		}

		public bool AcquireMutex(string name)
		{
			Mutex mutex = new Mutex(false, "Global\\" + name);
			// WaitOne(0) returns at once, and the mutex is kept only when obtained, so false means
			// another thread or process holds it.
			if (mutex.WaitOne(0)) _mutex = mutex;
			return _mutex != null;
		}

		public void Dispose()
		{
			_mutex?.ReleaseMutex();
		}
	}

	class CommandLineParser
	{
		public Dictionary<string, string> Params = new();

		public CommandLineParser(string[] args)
		{
			for (int i = 0; i + 1 < args.Length; i++)
			{
				// For example, "-db x -v -n 5" gives db=x and n=5: "-v" is dropped because a dash
				// token follows it, and ++i skips past each stored value. A repeated name keeps
				// its last value.
				if (args[i].StartsWith("-") && !args[i + 1].StartsWith("-")) Params[args[i].Substring(1)] = args[++i];
			}
		}
	}

	class App
	{
		public static App Instance = new();

		public Connection Connection = new();
	}

	class Connection
	{
		/// <summary>
		/// Null when the variable is not set.
		/// </summary>
		public string AppConnectString = Environment.GetEnvironmentVariable("APP_CONNECT_STRING");

		public string DwConnectString = Environment.GetEnvironmentVariable("DW_CONNECT_STRING");
	}

	static class ExceptionHandler
	{
		public static void Handle(Exception ex, Dictionary<string, string> data)
		{
			LogManager.GetCurrentClassLogger().Error(ex);
		}
	}

	static class SqlHelper
	{
		public static void SetContextInfo(SqlConnection cn, string name, string info)
		{
			// Sends name, a space and info as ASCII hex into the session's CONTEXT_INFO.
			new SqlCommand(string.Format("SET CONTEXT_INFO 0x{0}", Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(name + " " + info))), cn).ExecuteNonQuery();
		}
	}
}
