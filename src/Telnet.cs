using System;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;
using System.Net.Sockets;
using System.Collections;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Appender;

namespace com.branovik.agent.module.tcp
{
	/// <summary>
	/// Telnet module for Telnet service.
	/// 
	/// </summary>
	public class Telnet : NBaseModule
	{
		public Telnet() : base()
		{
			moduleName = "TCPModule.dll";
		}

		/// <summary> 
		/// Process TelNet Response.
		/// </summary>		
		public override DTOResponse Execute(DTORequest taskParameter)
		{
			TcpDto dto = null;
			string scanTime = Utility.GetCurrentTimeString();
			String taskId = Keys.ZEROSTRING;

			try
			{
				System.Collections.Hashtable parameter = taskParameter.getTaskParameter();  // get all task parameter

				taskId = parameter[Keys.TASK_ID].ToString();

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Preparing to scan TELNET task: " + taskId);
				}

				//Start to build Response Object
				dto = new TcpDto(taskId);

				dto.scanTime = scanTime;// set scan time in dto
				dto = BuildScandDetailKeys(dto, string.Empty);

				if (dto.BasicValidate(parameter))
				{
					// Telnet sends no message and has no validating string, so a successful
					// connect alone marks it available.
					dto=TCPHelper.ConnectToService(dto);
				}
			}
			catch (Exception exception)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(exception);
				}
				if (dto == null)
				{
					dto = new TcpDto(taskId);
				}
				String errorCodePlusPrefix = "201 ";
				errorCodePlusPrefix += exception.Message;
				dto.errorString = errorCodePlusPrefix;
			}

			DTOResponse response = TCPHelper.MakeServerResponse(dto);

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("Scan completed for TELNET task: " + taskId);				
			}

			return response;
		}

		/// <summary> Builds the Scan Detail key Array for Telnet</summary>
		protected TcpDto BuildScandDetailKeys(TcpDto dto, string prefix)
		{
			String available = "TELNETA";
			String responseTime = "TELNET_RESPONSE";
			String dnsResolved = "TELNET_DNSR";

			// The prefix argument is ignored and null is passed, unlike Pop and Http which pass
			// the prefix through.
			dto.setKeys(null, available, responseTime, dnsResolved);

			return dto;
		}

		/// <summary>Clears the error string; Telnet needs no additional input</summary>
		protected TcpDto ValidateAdditonalInput(System.Collections.Hashtable additionalParam, TcpDto dto)
		{
			// Not called by Execute, which goes straight from BasicValidate to the connection.
			dto.errorString = null;
			return dto;
		}
    }
}
