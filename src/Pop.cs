/*
 * Runs a POP service check for one task. Once the task parameters and a required validating string
 * pass, TCPHelper.ConnectToService connects to the target port, reads the greeting and tests it
 * against the validating string. When the check passes it sends the quit command.
 * MakeServerResponse then turns the dto into the reply, and any exception before or around the
 * connect becomes a "201 " error string instead.
 */
using System;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Appender;
using com.branovik.agent.module.tcp;


namespace com.branovik.agent.module.tcp
{
	/// <summary>
	/// Pop module for the POP service.
	/// </summary>
	public class Pop : NBaseModule
	{
		public Pop() : base()
		{
			moduleName = "TCPModule.dll";
		}

		public override DTOResponse Execute(DTORequest taskParameter)
		{
			TcpDto dto = null;
			string scanTime = Utility.GetCurrentTimeString();
			String taskId = Keys.ZEROSTRING;

			try
			{
				System.Collections.Hashtable parameter=taskParameter.getTaskParameter();  // get all task parameter

				taskId = parameter[Keys.TASK_ID].ToString();				

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Preparing to scan Pop task: " + taskId);
				}

				//Start to build Response Object
				dto = new TcpDto(taskId);

				dto.scanTime = scanTime;// set scan time in dto
				dto = BuildScandDetailKeys(dto, string.Empty);

				if (dto.BasicValidate(parameter))
				{
					//Validation for the validation string
					dto = ValidateAdditonalInput(parameter, dto);

					if (dto.errorString == null)
					{
						//Set the quit command
						dto.setQuitCommand("quit\r\n");						
						// ConnectToService sends the quit command only when the greeting passed
						// validation, e.g. a validating string of "+OK" found in the reply.
						dto=TCPHelper.ConnectToService(dto);
					}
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
				Logger.Debug("Scan completed for POP task: " + taskId);
			}

			return response;

		}

		protected TcpDto BuildScandDetailKeys(TcpDto dto, string prefix)
        {
            String available = "POPA";
            String responseTime = "POP_RESPONSE";
            String dnsResolved = "POP_DNSR";

            dto.setKeys(prefix, available, responseTime, dnsResolved);

            return dto;
        }

        /// <summary>
        /// Fails the task when the validating string is absent or empty, storing the INVALID_PARAM
        /// prefix plus the key name. The task id goes only into the log line. When the string is
        /// present, errorString is left as it was.
        /// </summary>
        protected TcpDto ValidateAdditonalInput(System.Collections.Hashtable additionalParam, TcpDto dto)
        {
	        StringBuilder sb = new StringBuilder(64);
	        sb.Append(ErrorCode.INVALID_PARAM);
	        string validating_string = additionalParam[Keys.VALIDATING_STRING] as string;

            if (String.IsNullOrEmpty(validating_string))
	        {
		        sb.Append(Keys.VALIDATING_STRING);

                dto.errorString = sb.ToString();
		        sb.Append(" TaskID= " + dto.taskId);
		        if (Logger.IsErrorEnabled)
		        {
			        Logger.Error(sb.ToString());
		        }
	        }

	        return dto;
        }
	}
}
