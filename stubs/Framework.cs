// Stand-in for the agent framework (com.branovik.agent.framework), the host program that loads
// TCPModule.dll and can't be had here. It holds only the members that the modules call.
using System;
using System.Collections;
using com.branovik.agent.framework.serverproxy;
using log4net;

namespace com.branovik.agent.framework
{
	/// <summary>Base of every module that the agent runs.</summary>
	public abstract class NBaseModule
	{
		protected string moduleName;
		protected AgentLog Logger;

		protected NBaseModule()
		{
			Logger = new AgentLog(LogManager.GetLogger(GetType()));
		}

		public abstract DTOResponse Execute(DTORequest taskParameter);
	}

	/// <summary>A task's parameters, as the agent hands them to a module.</summary>
	public class DTORequest
	{
		private Hashtable taskParameter;

		public DTORequest(Hashtable taskParameter)
		{
			this.taskParameter = taskParameter;
		}

		public Hashtable getTaskParameter()
		{
			return taskParameter;
		}
	}

	/// <summary>A module's results, as the agent sends them to its server.</summary>
	public class DTOResponse
	{
		private T_Data[] taskResult;

		public DTOResponse(T_Data[] taskResult)
		{
			this.taskResult = taskResult;
		}

		public T_Data[] getTaskResult()
		{
			return taskResult;
		}
	}

	/// <summary>Names of the task parameters.</summary>
	public class Keys
	{
		public const string ZEROSTRING = "0";
		public const string TASK_ID = "task_id";
		public const string TARGET_URI = "target_uri";
		public const string PORT = "port";
		public const string TIMEOUT_VAL = "timeout_val";
		public const string INTERVAL = "interval";
		public const string PACKET_NUMBER = "packet_number";
		public const string PACKET_SIZE = "packet_size";
		public const string DEFAULT_TTL = "default_ttl";
		public const string VALIDATING_STRING = "validating_string";
		public const string NORMAL_RESPONSECODE = "normal_responsecode";
		public const string WARNING_RESPONSECODE = "warning_responsecode";
		public const string HTTP_URL = "http_url";
		public const string HTTP_USERNAME = "http_username";
		public const string HTTP_PASSWORD = "http_password";
		public const string HTTP_AUTHTYPE = "http_authentication_type";
		public const string CONTENT_REGEX = "content_regex";
	}

	/// <summary>Error message prefixes; a key name or pattern is appended to each.</summary>
	public class ErrorCode
	{
		public const string INVALID_PARAM = "101 Invalid parameter: ";
		public const string RESPONSE_VALIDATE_STRING = "Response does not contain the validating string: ";
	}

	/// <summary>Localised message text of the agent.</summary>
	public class NLocalMsg
	{
		/// <summary>The agent looks the message up in its own tables; here the id stands for it.</summary>
		public static string Get_Exception_String(string messageId, int paramCount)
		{
			return messageId + " ";
		}
	}

	/// <summary>The agent's logger, over a log4net logger.</summary>
	public class AgentLog
	{
		private ILog log;

		public AgentLog(ILog log)
		{
			this.log = log;
		}

		public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
		public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
		public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }

		public void Debug(object message) { log.Debug(message); }
		public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
		public void Warn(object message) { log.Warn(message); }
		public void Error(object message) { log.Error(message); }
		public void Error(object message, Exception exception) { log.Error(message, exception); }
	}
}

namespace com.branovik.agent.framework.util
{
	public class Utility
	{
		/// <summary>The current local time as text.</summary>
		public static string GetCurrentTimeString()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}
	}
}

namespace com.branovik.agent.framework.serverproxy
{
	/// <summary>One task's result as the agent sends it to its server.</summary>
	public class T_Data
	{
		public string TaskID;
		public string LocalScanTime;
		public string ErrorMessage;
		public T_Cooked[] Cooked;
	}

	/// <summary>One cooked value: a scan detail name and its value.</summary>
	public class T_Cooked
	{
		public string ScanDetail;
		public string CookedData;
	}
}
