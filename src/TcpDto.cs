using System;
using System.Collections;
using System.Net;
using com.branovik.agent.framework;

namespace com.branovik.agent.module.tcp
{
	/// <summary> Result of one TCP module scan: the task's target and settings, and the cooked
	/// values that TCPHelper.MakeServerResponse sends back, one per scan detail name.
	/// 
	/// </summary>
	public class TcpDto
	{
		private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TcpDto)));

		public string taskId;
		public string scanTime;
		public string errorString = null;
		public string targetUri;
		public int port;
		public int timoutValue;
		public string sendMsg;
		public string validatingString;
		public bool DnsResolved = false;
		public IPAddress[] ipEntries;
		public Hashtable scanDetailMap = new Hashtable();

		private string availabilityKey;
		private string responseTimeKey;
		private string dnsResolvedKey;
		private string quitCommand = string.Empty;

		public TcpDto(string taskId)
		{
			this.taskId = taskId;
		}

		/// <summary> Names the availability, response time and DNS scan details of the task.</summary>
		public void setKeys(string prefix, string availability, string responseTime, string dnsResolved)
		{
			prefix = prefix ?? string.Empty;
			availabilityKey = prefix + availability;
			responseTimeKey = prefix + responseTime;
			dnsResolvedKey = prefix + dnsResolved;
		}

		public void setAvailability(string value)
		{
			scanDetailMap[availabilityKey] = value;
		}

		public string getAvailability()
		{
			return (string)scanDetailMap[availabilityKey];
		}

		public void setResponseTime(string value)
		{
			scanDetailMap[responseTimeKey] = value;
		}

		public void setDnsResponseValue(string value)
		{
			scanDetailMap[dnsResolvedKey] = value;
		}

		public void setSingleOutputValue(string scanDetail, string value)
		{
			scanDetailMap[scanDetail] = value;
		}

		public void setQuitCommand(string quitCommand)
		{
			this.quitCommand = quitCommand;
		}

		public string getQuitCommand()
		{
			return quitCommand;
		}

		/// <summary> Whether the validating string is a regular expression; none of these modules
		/// runs a generic TCP task.</summary>
		public bool isGenericTcp()
		{
			return false;
		}

		/// <summary> Reads the target, port, timeout (seconds) and optional validating string.
		/// A missing one sets errorString and returns false.
		/// </summary>
		public bool BasicValidate(Hashtable parameter)
		{
			string target = parameter[Keys.TARGET_URI] as string;
			string portValue = parameter[Keys.PORT] as string;
			string timeout = parameter[Keys.TIMEOUT_VAL] as string;
			string missing = null;

			if (String.IsNullOrEmpty(target))
			{
				missing = Keys.TARGET_URI;
			}
			else if (String.IsNullOrEmpty(portValue))
			{
				missing = Keys.PORT;
			}
			else if (String.IsNullOrEmpty(timeout))
			{
				missing = Keys.TIMEOUT_VAL;
			}

			if (missing != null)
			{
				errorString = ErrorCode.INVALID_PARAM + missing;
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(errorString + " TaskID= " + taskId);
				}
				return false;
			}

			targetUri = target;
			port = int.Parse(portValue);
			timoutValue = int.Parse(timeout);
			validatingString = parameter[Keys.VALIDATING_STRING] as string;
			return true;
		}
	}
}
