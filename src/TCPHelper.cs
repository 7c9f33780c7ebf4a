/*
 * Holds the steps shared by the TCP-based checks. ConnectToService resolves the target with
 * ResolveDns, opens a TCP connection, optionally sends a message, reads one reply and grades it
 * with testValidatingString, writing availability and response time into the TcpDto. Socket
 * failures go through processSocketError. processWTSSearch grades an HTTP response's headers and
 * body against a pattern. MakeServerResponse turns a finished dto into a single-record reply
 * carrying either the scan values or only the error.
 */
using System;
using com.branovik.agent.framework;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.serverproxy;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Appender;

namespace com.branovik.agent.module.tcp
{
	/// <summary> Helper class that contains various util methods used in TCP port scanning.
	/// 
	/// </summary>
	public class TCPHelper
	{
		/// <summary>
		/// Static logger shared by every method of the class.
		/// </summary>
		private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TCPHelper)));
		
		/// <summary> Connects to the service port of the target, optionally sends a message,
		/// validates the response and records availability and response time in the dto.
		/// 
		/// </summary>
		public static TcpDto ConnectToService(TcpDto dto)
		{
			NetworkStream myStream = null;
			TcpClient client = null;
			int bufferSize = 4096;				

			try
			{                
				string target = dto.targetUri;

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Preparing to scan service on: " + target);
				}

				//Create TCP Client to connect port
				client = new TcpClient();
				// timoutValue is in seconds, e.g. 10 gives 10000 ms for each send and read.
				client.ReceiveTimeout = dto.timoutValue * 1000;
				client.SendTimeout = dto.timoutValue * 1000;

				dto.scanTime = Utility.GetCurrentTimeString();
				// The DNS result is recorded but not checked here; Connect resolves targetUri
				// again itself, so an unreachable name surfaces as a SocketException.
				dto = ResolveDns(dto);

				// Timing starts after DNS and covers the connect, the optional send, the read and
				// the quit command.
				DateTime scanStart = DateTime.Now;
				client.Connect(dto.targetUri, dto.port);
				myStream = client.GetStream();

				string target_message = dto.sendMsg;

				if (!string.IsNullOrEmpty(target_message))
				{                    
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("Sending TCP message " + target_message + " to " + target);
					}

					// Encoded as ASCII, so characters outside ASCII are sent as '?'.
					byte[] message = System.Text.Encoding.ASCII.GetBytes(target_message);
					myStream.Write(message, 0, message.Length);

					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("Successfully sent TCP message " + target_message + " to " + target);
					}
				}

				//Get validating string
				string validatingString = dto.validatingString;				
				string responseData = string.Empty;

				if (!string.IsNullOrEmpty(validatingString))
				{
					//Get Response Message
					Byte[] response = new byte[bufferSize];
					// A single Read tests only the bytes delivered in this call, at most 4096, and
					// a closed connection yields 0 bytes and an empty string.
					int dataLength = myStream.Read(response, 0, response.Length);					
					responseData = System.Text.Encoding.ASCII.GetString(response, 0, dataLength);
				}				
				
				// A connection alone counts as available; this is downgraded just below when a
				// validating string is set.
				dto.setAvailability("1");                
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Received: " + responseData);
				}
                              

				//Test the validation String
				if (!string.IsNullOrEmpty(validatingString))
				{
					// Set to failed first, so an error inside testValidatingString leaves the
					// check failed.
					dto.setAvailability("0");				
					dto = testValidatingString(dto, validatingString, responseData);				
				}

				//Sends out Quit command
				if (dto.getAvailability().Equals("1"))
				{
					// Sent only after a passing check; an empty quit command sends nothing.
					string quitCmd = dto.getQuitCommand();
					if (quitCmd.Length > 0)
					{
                        byte[] message = System.Text.Encoding.ASCII.GetBytes(quitCmd);
						myStream.Write(message, 0, message.Length);
					}
				}                
				//End Measure Scan Time
				TimeSpan resultTime = new TimeSpan(DateTime.Now.Ticks - scanStart.Ticks);
				int scanTime = (int) resultTime.TotalMilliseconds;
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Response Time= " + scanTime);
				}
				dto.setResponseTime(scanTime.ToString());
			}
			catch (SocketException socketexception)
			{
				// Refused connections and timeouts end here: the check fails with 0 ms but no
				// error string, so the values are still sent.
				processSocketError(socketexception, dto);
			}
			catch (System.IO.IOException anIOException)
			{
				// Stream read and write timeouts arrive as IOException wrapping a SocketException
				// and are handled the same way; other IO errors become a "201 " error.
				if (anIOException.InnerException.GetType() == typeof(SocketException))
				{
					SocketException socketexception = (SocketException)anIOException.InnerException;
					processSocketError(socketexception, dto);
				}
				else
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error(anIOException, anIOException);
					}
					String errorCodePlusPrefix = "201 ";
					errorCodePlusPrefix += anIOException.Message;
					dto.errorString = errorCodePlusPrefix;
				}
			}
			catch (Exception genericexception)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(genericexception, genericexception);
				}
				String errorCodePlusPrefix = "201 ";
				errorCodePlusPrefix += genericexception.Message;
				dto.errorString = errorCodePlusPrefix;
			}
			finally
			{
				// Stream and client are closed in every outcome.
				if (myStream != null)
				{
					//Close client and network stream
					myStream.Close();
				}
				if (client != null)
				{
					client.Close();
				}
			}

			return dto;

		}

		/// <summary>  Resolves the DNS of the target uri
		/// 
		/// </summary>
		/// <returns> the dto with the DNS result set
		/// 
		/// </returns>		
		public static TcpDto ResolveDns(TcpDto dto)
		{
			// Only IPv4 addresses are kept. A name with none, or a hostname that Uri.CheckHostName
			// rejects, records DNS "0" without setting DnsResolved.
			try
			{
				IPAddress address;
                if (IPAddress.TryParse(dto.targetUri, out address))
				{                    
					Logger.Debug("ResolveDns: Skipping DNS Check as it is an IP.");
					dto.setDnsResponseValue("1");
					dto.DnsResolved = true;
                    dto.ipEntries = new IPAddress[] { address };
					return dto;
				}

				System.UriHostNameType type = Uri.CheckHostName(dto.targetUri);
				if (type != UriHostNameType.Unknown) //URI is a proper address
				{
					IPHostEntry hostEntry = Dns.GetHostEntry(dto.targetUri);

					if (hostEntry != null)
					{
                        var list = new List<IPAddress>();
                        foreach (IPAddress ipv4 in hostEntry.AddressList)
                        {
                            if (ipv4.AddressFamily == AddressFamily.InterNetwork)
                            {
                                list.Add(ipv4);
                            }
                        }

                        if (list.Count == 0)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("TCPHelper::ResolveDns: No IPv4 address found");
                            }
                            throw new Exception("TCPHelper::ResolveDns: No IPv4 address found");
                        }

                        dto.setDnsResponseValue("1");
                        dto.DnsResolved = true;
                        dto.ipEntries = list.ToArray();
                    }
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("TCPHelper::ResolveDns: Device URI is valid.");
					}				
				}
				else
				{
					throw new Exception("TCPHelper::ResolveDns: Device hostname not found.");
				}
			}
			catch (Exception exception)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(dto.targetUri, exception);
				}
				dto.setDnsResponseValue("0");	
			}
			return dto;
		}

		/// <summary>  Process the SocketError
		/// 
		/// </summary>		
		///<param name="e"></param>
		/// <returns> response object.
		/// 
		/// </returns>		
		public static TcpDto processSocketError(SocketException e, TcpDto response)
		{
			if (Logger.IsWarnEnabled)
			{
				Logger.Warn("TCP service got socketException: " + e.Message);
			}
			// Availability and time are zeroed but errorString is left alone, so the server still
			// receives the values.
			response.setAvailability("0");
			response.setResponseTime("0");

			return response;

		}
		
		/// <summary>  
		/// Evaluates the resulting output to determine whether it contains the validating parameters.
		/// </summary>
		protected static TcpDto testValidatingString(TcpDto dto, string validatingString, string responseData)
		{
			// Generic TCP checks treat the validating string as a regex and fall back to a
			// case-insensitive substring search when the pattern is invalid, e.g. "a(b". Other
			// checks use a case-sensitive Contains. A match sets availability "1", otherwise "0".
			if (responseData != null)
			{
				bool isMatch = false;
				try
				{				
					//if regEx match validating string
					if (dto.isGenericTcp())
					{
						try
						{
							isMatch = Regex.IsMatch(responseData, (validatingString));
						}
						catch (System.ArgumentException)
						{
							isMatch = responseData.IndexOf(validatingString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0;
						}

						if (isMatch)
						{	
							dto.setAvailability("1");
						}
						else
						{
							dto.setAvailability("0");
							if (Logger.IsErrorEnabled)
							{
								String errorMessage = new StringBuilder(ErrorCode.RESPONSE_VALIDATE_STRING).Append(validatingString).ToString();
								Logger.Error(errorMessage);
							}
						}
					}
					else //simple string contain validation
					{
						isMatch = responseData.Contains(validatingString);                        
						if (isMatch)
						{	
							dto.setAvailability("1");
						}
						else
						{
							dto.setAvailability("0");
							if (Logger.IsErrorEnabled)
							{
								String errorMessage = new StringBuilder(ErrorCode.RESPONSE_VALIDATE_STRING).Append(validatingString).ToString();
								Logger.Error(errorMessage);
							}
						}
					}
				}
				catch (System.ArgumentException exception)
				{
					// Any other ArgumentException becomes a "201 " error built from the
					// validate-string prefix, a localized message and the pattern.
					String validateString = ErrorCode.RESPONSE_VALIDATE_STRING;
					String exceptionMessage = NLocalMsg.Get_Exception_String("AG_ERR_INV_022", 3);

					validateString += exceptionMessage + validatingString;

					String errorCodePlusPrefix = "201 ";
					errorCodePlusPrefix += validateString;
					dto.errorString = errorCodePlusPrefix;
					if (Logger.IsErrorEnabled)
					{
						Logger.Error(exception, exception);
					}

				}
			}
			return dto;
		}

		/// <summary>  MakeServerResponse
		/// </summary>
		/// <param name="dto">dto that contains the response to sent back to server
		/// 
		/// </param>
		public static DTOResponse MakeServerResponse(TcpDto dto)
		{
			DTOResponse response = null;
			T_Data result = new T_Data();
			result.TaskID = dto.taskId;
			result.LocalScanTime = dto.scanTime;
			result.ErrorMessage = dto.errorString;

			// With an error set, no Cooked array is attached, so the server sees only the task id,
			// scan time and error message.
			if (String.IsNullOrEmpty(dto.errorString))
			{
				Hashtable scanItem = dto.scanDetailMap;
				int totalElement = scanItem.Count;

				T_Cooked[] cookedArray = new T_Cooked[totalElement];
				int count = 0;

				T_Cooked cookedData;

				// Hashtable order is not defined, so the entries come out in no fixed order; the
				// array is sized from Count, so each key fills exactly one slot.
				foreach (string key in scanItem.Keys)
				{
					cookedData = new T_Cooked();

					cookedData.ScanDetail = key;
					cookedData.CookedData = scanItem[key].ToString();
					cookedArray[count++] = cookedData;
				}
				result.Cooked = cookedArray;
			}

			T_Data[] resultArray = new T_Data[] { result };
			response = new DTOResponse(resultArray);

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("*** Constructed response for task " + dto.taskId);
			}

			return response;
		}

		public static bool isFullUrl(string url)
		{
			//07July08 - modified so it matches url IP address..ie. http://255.255.255.255:81/login.asp
			// The repeated groups are atomic (?>...), so a url that fails does not backtrack through
			// every split of a word; they match the same urls.
			string urlPattern = "^(https?://)"
				+ "(?>([\\w]+([-]?[\\w]+)*)+)([.](?>([\\w]+([-]?[\\w]+)*)+))+[.][\\w]+(:[\\d]+)?"    // host.domain.com
				+ "(/(?>([\\w?]+[-.,'\"/\\\\@+&%$#_=]*)*))*$";
			return Regex.IsMatch(url, (urlPattern), RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Writes scanDetail as "1" when the pattern matches either the headers or the body,
		/// otherwise "0"; any exception also sets a "201 " error on the dto.
		/// </summary>
		public static TcpDto processWTSSearch(HttpWebResponse webResponse, TcpDto dto, string contentRegex, string scanDetail)
		{
			string contentMatched = "0";
			StreamReader response_stream = null;
			try
			{
				// Code page 1252 is used whatever charset the response declares.
				Encoding enc = Encoding.GetEncoding(1252);
				response_stream = new StreamReader(webResponse.GetResponseStream(), enc);
				string stringContent = string.Empty;

				WebHeaderCollection headers = webResponse.Headers;
				for (int index = 0; index < headers.Count; index++)
				{
					// Headers are joined into one string of "Name: value " pairs, e.g. "Server: x
					// Content-Type: text/html ".
					stringContent += headers.Keys[index] + ": " + headers.Get(index) + " ";
				}

				string temp = response_stream.ReadToEnd();
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug(temp);
				}
				if (temp != null)
				{
					bool regExMatched;
					try
					{
						// Headers are tested before the body; an invalid pattern falls back to a
						// case-insensitive substring search over both.
						regExMatched = Regex.IsMatch(stringContent, contentRegex) || Regex.IsMatch(temp, contentRegex);
					}
					catch (ArgumentException)
					{
						regExMatched = stringContent.IndexOf(contentRegex, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 || temp.IndexOf(contentRegex, 0, StringComparison.CurrentCultureIgnoreCase) >= 0;
					}
					contentMatched = regExMatched ? "1" : "0";
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("WTS service reg ex match = " + contentMatched + " for " + contentRegex);
					}
				}
			}
			catch (Exception exception)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(exception, exception);
				}
				dto.errorString = "201 " + exception.Message;
				contentMatched = "0";
			}
			finally
			{
				if (response_stream != null)
				{
					// Closing the reader also closes the response stream.
					response_stream.Close();
				}
			}
			dto.setSingleOutputValue(scanDetail, contentMatched);
			return dto;
		}
	}
}
