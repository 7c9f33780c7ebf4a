/*
 * Checks an SMTP service for one task. Execute builds a TcpDto with the SMTP result key names,
 * runs the DTO's BasicValidate, then requires a non-empty validating string before handing the DTO
 * to TCPHelper.ConnectToService with "quit\r\n" as the command that closes the session. The first
 * failing check leaves its message in dto.errorString and stops the chain. Exceptions become a
 * "201 " error, and the response always comes from TCPHelper.MakeServerResponse.
 */
using System;
using System.Collections;
using System.Text;

using com.branovik.agent.framework;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.module.tcp
{
    public class Smtp : NBaseModule
    {
        public Smtp()
        {
            this.moduleName = "TCPModule.dll";
        }

        #region BaseModule Member 
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            TcpDto dto = null;

            string currentTime = Utility.GetCurrentTimeString();
            string taskId = Keys.ZEROSTRING;

            try
            {
                Hashtable parameterMap = taskParameter.getTaskParameter();
                taskId = parameterMap[Keys.TASK_ID].ToString();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Preparing to scan Pop task: " + taskId);
                }
                dto = new TcpDto(taskId);
                dto.scanTime = currentTime;

                // The key names are set before validation so that error responses also carry the
                // SMTP availability, response and DNS keys.
                dto = BuildScandDetailKeys(dto, String.Empty);
                if (dto.BasicValidate(parameterMap))
                {
                    dto = ValidateAdditonalInput(parameterMap, dto);
                    if (dto.errorString == null)
                    {
                        // The quit command must be stored before ConnectToService is called,
                        // because that call receives only the DTO.
                        dto.setQuitCommand("quit\r\n");
                        dto = TCPHelper.ConnectToService(dto);
                    }
                }
            }
            catch (System.Exception err)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(err);
                }

                // The exception may happen before the DTO was built, for example from the task id
                // lookup, so a new one carries the error.
                if (dto == null )
                {
                    dto = new TcpDto(taskId);
                }
                dto.errorString = "201 " + err.Message;
            }

            DTOResponse returnValue = TCPHelper.MakeServerResponse(dto);

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Scan completed for SMTP task: " + taskId);
            }

            return returnValue;
        }

        protected TcpDto BuildScandDetailKeys(TcpDto dto, String prefix)
        {
            dto.setKeys(prefix, "SMTPA", "SMTP_RESPONSE", "SMTP_DNSR");
            return dto;
        }

        /// <summary>
        /// Only the validating string is required. Otherwise errorString keeps whatever
        /// BasicValidate left, and Execute checks that field for null before connecting.
        /// </summary>
        protected TcpDto ValidateAdditonalInput(Hashtable additionalParam, TcpDto dto)
        {
            StringBuilder message = new StringBuilder(ErrorCode.INVALID_PARAM);
            String validatingstring = additionalParam[Keys.VALIDATING_STRING] as String;
            if (String.IsNullOrEmpty(validatingstring))
            {
                message.Append(Keys.VALIDATING_STRING);
                dto.errorString = message.ToString();
                message.Append(" TaskID= " + dto.taskId);
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(message.ToString());
                }
            }
            return dto;
        }
        #endregion
    }
}
