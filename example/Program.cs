using System;
using System.Collections;
using System.Reflection;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.module.tcp.example
{
	/// <summary>
	/// Does the agent's part: builds a task from the command line, creates the module named by the
	/// first argument from TCPModule.dll, runs it and prints the response.
	/// Usage: Example Module name=value ...
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("Usage: Example <Connectivity|Ftp|Http|Https|Pop|Smtp|Telnet> name=value ...");
				return 1;
			}

			Hashtable parameters = new Hashtable();
			for (int i = 1; i < args.Length; i++)
			{
				int equals = args[i].IndexOf('=');
				parameters[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
			}

			Assembly module = Assembly.Load("TCPModule");
			NBaseModule task = (NBaseModule)module.CreateInstance("com.branovik.agent.module.tcp." + args[0], true);
			DTOResponse response = task.Execute(new DTORequest(parameters));

			foreach (T_Data data in response.getTaskResult())
			{
				Console.WriteLine("TaskID=" + data.TaskID);
				Console.WriteLine("LocalScanTime=" + data.LocalScanTime);
				Console.WriteLine("ErrorMessage=" + data.ErrorMessage);
				if (data.Cooked != null)
				{
					foreach (T_Cooked cooked in data.Cooked)
					{
						Console.WriteLine(cooked.ScanDetail + "=" + cooked.CookedData);
					}
				}
			}
			return 0;
		}
	}
}
