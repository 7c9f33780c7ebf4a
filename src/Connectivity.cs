/*
 * Runs a ping-based connectivity check for one task and reports the average round-trip time,
 * packet loss and TTL. Execute reads the task's parameter table, builds a TcpDto, checks that six
 * inputs are present, resolves the target through TCPHelper.ResolveDns, and only then sends the
 * pings. Each stage runs only while dto.errorString is still null, so the first failure stops the
 * chain and its message is what the response carries. Exceptions become a "201 " error on the DTO,
 * and TCPHelper.MakeServerResponse builds the reply on every path.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;

using com.branovik.agent.framework;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.module.tcp
{
    public class Connectivity : NBaseModule
    {
        public Connectivity()
        {
            this.moduleName = "TCPModule.dll";
        }

        #region BaseModule Member 
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            TcpDto dto = null;

            string currentTime = Utility.GetCurrentTimeString();
            // taskId starts as Keys.ZEROSTRING so that the catch blocks can still build a TcpDto
            // when reading the task id is itself what throws.
            string taskId = Keys.ZEROSTRING;

            try
            {
                Hashtable parameterMap = taskParameter.getTaskParameter();
                taskId = parameterMap[Keys.TASK_ID].ToString();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Preparing to scan Connectivity task: " + taskId);
                }
                dto = new TcpDto(taskId);
                dto.scanTime = currentTime;

                // Keys are set before validation so that even an error response carries the ping
                // DNS key name; this class ignores the prefix argument, so passing null is
                // harmless.
                dto = BuildScandDetailKeys(dto, null);
                // Besides checking presence, a passing validation copies the target and the
                // timeout onto the DTO, and both ResolveDns and sendPingMessage read those fields.
                dto = ValidateAdditonalInput(parameterMap, dto);
                if (dto.errorString == null)
                {
                    dto = TCPHelper.ResolveDns(dto);
                    if (dto.errorString == null)
                    {
                        dto = sendPingMessage(taskParameter, dto);
                    }
                }
            }
            catch (PingException ee)
            {
                // Ping wraps the underlying socket or host failure in PingException, so the inner
                // exception is logged here and its message is reported after the 201 code.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(ee.InnerException);
                }

                // The exception can come before the DTO exists, for example when the task id
                // lookup throws, so a fresh one is made to carry the error.
                if (dto == null)
                {
                    dto = new TcpDto(taskId);
                }
                dto.errorString = "201 " + ee.InnerException.Message;
            }
            catch (System.Exception err)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(err);
                }

                if (dto == null)
                {
                    dto = new TcpDto(taskId);
                }
                dto.errorString = "201 " + err.Message;
            }

            // Reached after success and after either catch, so the caller always gets a response
            // object instead of an exception.
            DTOResponse returnValue = TCPHelper.MakeServerResponse(dto);

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Scan completed for Connectivity task: " + taskId);
            }

            return returnValue;
        }

        /// <summary>
        /// Reads its numbers again from the request, not from the DTO. ValidateAdditonalInput only
        /// proved they are non-empty, so non-numeric text makes Convert.ToInt32 throw, and
        /// Execute's general catch reports it as a 201 error.
        /// </summary>
        protected TcpDto sendPingMessage(DTORequest taskParameter, TcpDto dto)
        {
            Hashtable paraMap = taskParameter.getTaskParameter();
            string interval = (String)paraMap[Keys.INTERVAL];
            string packetNumber = (String)paraMap[Keys.PACKET_NUMBER];
            string packetSize = (String)paraMap[Keys.PACKET_SIZE];
            string defaultTTL = (String)paraMap[Keys.DEFAULT_TTL];
            PingOptions options = new PingOptions();
            // With DontFragment set, a payload larger than the path allows fails instead of being
            // split, so the packet size setting also probes the path's size limit.
            options.DontFragment = true;
            options.Ttl = Convert.ToInt32(defaultTTL);
            int packetLength = Convert.ToInt32(packetSize);
            StringBuilder sb = new StringBuilder();
            // Builds the payload from packetLength ASCII 'a' characters, so a size of 32 gives a
            // 32-byte buffer and zero gives an empty one.
            for (int j = 1; j <= packetLength; j++)
            {
                sb.Append("a");
            }
            byte[] buffer = Encoding.ASCII.GetBytes(sb.ToString());
            int sleepInt = Convert.ToInt32(interval);
            int pktNum = Convert.ToInt32(packetNumber);
            Ping pingSender = new Ping();
            int successPktNum = 0;
            long totalRTT = 0;
            int totalTTL = 0;
            for (int ii = 0; ii < pktNum; ii++)
            {
                // The DTO timeout is in seconds and Ping.Send takes milliseconds, so a timoutValue
                // of 5 waits up to 5000 ms for each packet.
                PingReply reply = pingSender.Send(dto.targetUri, (dto.timoutValue * 1000), buffer, options);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    // RoundTripTime should not be < 0 or more than the time limit of the operation.
                    if (reply.RoundtripTime >= 0 && reply.RoundtripTime < (dto.timoutValue * 1000))
                    {
                        // Only replies that pass both the status check and the round-trip range
                        // check count toward the averages and the loss figure.
                        successPktNum++;
                        totalRTT = totalRTT + reply.RoundtripTime;
                        // A successful reply without Options adds nothing to totalTTL but is still
                        // counted in successPktNum, which divides the total below.
                        if (reply.Options != null)
                        {
                            totalTTL = totalTTL + reply.Options.Ttl;
                        }
                    }
                    else
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.Warn("PingReply succeeded for packet " + ii + ". Roundtrip time is invalid: " + reply.RoundtripTime);
                        }
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("PingReply status is: " + reply.Status.ToString() + " for packet " + ii);
                    }
                }

                // The pause follows every packet, including the last one, so a run takes at least
                // pktNum times interval milliseconds.
                Thread.Sleep(sleepInt);
            }
            // Disposing the Ping releases its handle once the loop is done; it is reused for every
            // packet before that.
            pingSender.Dispose();

            // Averages over the replies that came back; none gives 0.
            long rttItem = successPktNum > 0 ? totalRTT / successPktNum : 0;

            dto.setSingleOutputValue("PINGRTT", Convert.ToString(rttItem));
            // Whole-number percentage, truncated by integer division: 5 sent with 3 counted gives
            // (2*100)/5 = 40, and 3 sent with 1 counted gives 200/3 = 66.
            long packetLose = ((pktNum - successPktNum) * 100) / pktNum;
            dto.setSingleOutputValue("PINGPLP", Convert.ToString(packetLose));
            // Integer mean with truncation, so TTLs of 64, 64 and 63 give 191/3 = 63.
            int ttlItem = successPktNum > 0 ? totalTTL / successPktNum : 0;
            dto.setSingleOutputValue("PINGTTL", Convert.ToString(ttlItem));

            return dto;
        }

        /// <summary>
        /// Only the DNS result key is named for ping tasks; the prefix and the other two key slots
        /// are passed as empty strings.
        /// </summary>
        protected TcpDto BuildScandDetailKeys(TcpDto dto, String prefix)
        {
            dto.setKeys("", "", "", "PING_DNSR");
            return dto;
        }

        /// <summary>
        /// Checks the six inputs in a fixed order and reports only the first one that is null or
        /// empty, appended to ErrorCode.INVALID_PARAM; the later ones are not looked at.
        /// </summary>
        protected TcpDto ValidateAdditonalInput(Hashtable additionalParam, TcpDto dto)
        {
            string target_uri = (String)additionalParam[Keys.TARGET_URI];
            string timeout_val = (String)additionalParam[Keys.TIMEOUT_VAL];
            string interval = (String)additionalParam[Keys.INTERVAL];
            string packetNumber = (String)additionalParam[Keys.PACKET_NUMBER];
            string packetSize = (String)additionalParam[Keys.PACKET_SIZE];
            string defaultTTL = (String)additionalParam[Keys.DEFAULT_TTL];

            StringBuilder message = new StringBuilder(ErrorCode.INVALID_PARAM);
            bool foundError = false;
            
            if (String.IsNullOrEmpty(target_uri))
            {
                message.Append(Keys.TARGET_URI);
                foundError = true;
            }
            else if (String.IsNullOrEmpty(timeout_val))
            {
                message.Append(Keys.TIMEOUT_VAL);
                foundError = true;
            }
            else if (String.IsNullOrEmpty(interval))
            {
                message.Append(Keys.INTERVAL);
                foundError = true;
            }
            else if (String.IsNullOrEmpty(packetNumber))
            {
                message.Append(Keys.PACKET_NUMBER);
                foundError = true;
            }
            else if (String.IsNullOrEmpty(packetSize))
            {
                message.Append(Keys.PACKET_SIZE);
                foundError = true;
            }
            else if (String.IsNullOrEmpty(defaultTTL))
            {
                message.Append(Keys.DEFAULT_TTL);
                foundError = true;
            }

            if (foundError)
            {
                // errorString is captured before the task id is appended, so the response holds
                // only the code and key name while the log line also names the task.
                dto.errorString = message.ToString();
                message.Append(" TaskID= " + dto.taskId);
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(message.ToString());
                }
            }
            else
            {
                dto.errorString = null;
                dto.targetUri = target_uri;
                // Runs only when all six inputs are present; int.Parse throws on non-numeric text,
                // which Execute catches and reports as a 201 error.
                dto.timoutValue = int.Parse(timeout_val);
            }
            return dto;
        }

        #endregion
    }
}
