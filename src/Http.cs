/*
 * Runs an HTTP availability check for one task and packs the result into a server response.
 * Execute reads and validates the task parameters, resolves the host with ResolveDns and turns the
 * configured url into a request url with GenerateFullURL. It then sends requests with automatic
 * redirects turned off, so that it can follow plain-http Location headers itself. The final status
 * code is graded against the normal and warning code lists. Login, content-match and redirect
 * outputs go into the same TcpDto that TCPHelper.MakeServerResponse turns into the reply.
 */
using System;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.serverproxy;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.IO;
using System.Collections;
using System.Timers;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Appender;
using com.branovik.agent.module.tcp;

namespace com.branovik.agent.module.tcp
{	
	public class Http : NBaseModule
	{
		/// <summary>
		/// Availability codes shared by the availability, HTTP_LOGIN and HTTP_CNTMATCHED outputs:
		/// "0" failed, "1" normal, "2" warning.
		/// </summary>
		private static String FAILED = "0";
        private static String NORMAL = "1";
        private static String WARNING = "2";
		
		public Http() : base()
		{
			moduleName = "TCPModule.dll";
		}

		/// <summary>
		/// Any exception in the steps below becomes a "201 " error string on the dto, and
		/// MakeServerResponse then sends only the error and no scan values. If the failure came
		/// before the dto was built, for example a missing task id, the catch creates one.
		/// </summary>
		public override DTOResponse Execute(DTORequest taskParameter)
		{
			TcpDto dto = null;
			string scanTime = Utility.GetCurrentTimeString();
			String taskId = Keys.ZEROSTRING;
			String normal_code;
			String warning_code;						
			String url;
			String username = string.Empty;
			String password = string.Empty;
			String authtype = string.Empty;
			// Declared outside the loop so the last Location seen survives to the
			// HTTP_REDIRECT_URL output, including after a DNS failure when it stays empty.
			String redirectURL = string.Empty;

			// Held outside the try so the finally block can close whichever response the loop
			// ended with.
			HttpWebResponse response = null;

			try
			{
				System.Collections.Hashtable parameter=taskParameter.getTaskParameter();  // get all task parameter
				
				taskId = parameter[Keys.TASK_ID].ToString();				
				dto = new TcpDto(taskId);

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Preparing to scan HTTP task: " + taskId);
				}
				
				dto.scanTime = scanTime;// set scan time in dto

				// The code lists are plain strings tested later with Contains, so one list may
				// hold several codes, e.g. "200,302".
				normal_code = (string) parameter[Keys.NORMAL_RESPONSECODE];						
				warning_code = (string) parameter[Keys.WARNING_RESPONSECODE];						
				url = (string) parameter[Keys.HTTP_URL];																												
				if (parameter.ContainsKey(Keys.HTTP_USERNAME))
				{
					username = (string) parameter[Keys.HTTP_USERNAME];									
				}
				if (parameter.ContainsKey(Keys.HTTP_PASSWORD))
				{
					password = (string) parameter[Keys.HTTP_PASSWORD];									
				}
				if (parameter.ContainsKey(Keys.HTTP_AUTHTYPE))
				{
					authtype = (string) parameter[Keys.HTTP_AUTHTYPE];
                    authtype = authtype.Trim();
				}

				dto = BuildScandDetailKeys(dto, string.Empty);

				if (dto.BasicValidate(parameter))
				{
					//Validation for the validation string
					dto = ValidateAdditonalInput(parameter, dto);             

					// ValidateAdditonalInput sets errorString to null when both code lists are
					// present, and this test depends on that.
					if (dto.errorString == null)
					{						
						// Sets DnsResolved and the DNS output; when the url names no recognizable
						// host it falls back to resolving the target itself.
						dto = ResolveDns(dto, url);

						if (dto.DnsResolved)
						{
							String targetUrl = dto.targetUri;

							if (!String.IsNullOrEmpty(url))//Required for WTS
							{
								targetUrl = GenerateFullURL(targetUrl, url, dto);
							}
							else
							{
								targetUrl = "http://" + targetUrl + ":" + dto.port;
							}

							if (Logger.IsDebugEnabled)
							{
								Logger.Debug("Sending HTTP Request to " + targetUrl);
							}                                                    							
                            // Follows plain-http redirects one request at a time; each pass makes
                            // a new request and replaces the timing. After as many hops as
                            // MaximumAutomaticRedirections allows, the last redirect is classified.
                            String firstAuthority = new Uri(targetUrl).Authority;
                            // With the HttpWebRequest default limit of 50, the post-increment in
                            // the Location test lets hops 1 to 50 through (0<50 up to 49<50), and
                            // the 51st Location response fails 50<50 and is the one graded.
                            int redirects = 0;
                            while (true)
							{
								HttpWebRequest httpRequest = (HttpWebRequest) WebRequest.Create(targetUrl);
								// Credentials go only to the first url's host and port.
								if (!String.IsNullOrEmpty(username) && httpRequest.RequestUri.Authority == firstAuthority)
								{
                                    if (String.IsNullOrEmpty(authtype)) {
                                        if (Logger.IsErrorEnabled) {
                                            Logger.Error("Parameter http_authentication_type is empty, but username is not, set it to Basic by default");
                                        }
                                        // The default is written back to authtype, so later passes
                                        // of the loop use Basic as well.
                                        authtype = "Basic";
                                    }
									CredentialCache myCache = new CredentialCache();
									// The cache entry is keyed on the current url and scheme name,
									// so the credentials are offered only for a challenge of that
									// scheme under that url prefix.
									myCache.Add(new Uri(targetUrl), authtype, new NetworkCredential(username, password));
									httpRequest.Credentials = myCache;
								}

								// timoutValue is in seconds; e.g. 15 gives a 15000 ms limit.
								httpRequest.Timeout = dto.timoutValue * 1000;

								httpRequest.UserAgent = "N-able Software Probe";
								// Turned off so every hop passes through this loop, where https
								// targets are not followed and credentials are kept to the first
								// host.
								httpRequest.AllowAutoRedirect = false;
								DateTime scanStart = DateTime.Now;

								try
								{
									response = (HttpWebResponse)httpRequest.GetResponse();

									//Check if there is a location header
									if (response.Headers["Location"] != null && redirects++ < httpRequest.MaximumAutomaticRedirections)
									{
										redirectURL = response.Headers["Location"].ToString();
										//If it is redirected here
										try
										{
											Uri redirectToURL = new Uri(redirectURL);
											// An https Location is not followed: the loop falls
											// through, the 3xx response itself is graded, and
											// redirectURL keeps the https address for output.
											if (redirectToURL.Scheme == "https")
											{												
												if (Logger.IsWarnEnabled)
												{
													Logger.Warn("Redirected to secure site: " + redirectURL);
												}
											}
											else 
											{
												targetUrl = redirectURL;
												response.Close();
												continue; //Get to the redirected site
											}										
										}
										catch (Exception)  //Not proper URL, this redirected URL
										{
											//Just need to add the targetURL
											try
											{
												Uri targetUri = new Uri(targetUrl);
												targetUrl = "http://" + targetUri.Authority + redirectURL;
												response.Close();
												continue; //Get to redirected site
											}
											catch (Exception)
											{
												//Exit out
											}
										}
									}

									// Reached for a response without Location, with an https or
									// unusable Location, or past the redirect limit; the time
									// covers only this last request.
									TimeSpan resultTime = DateTime.Now - scanStart;								
									if (Logger.IsDebugEnabled)
									{
										Logger.Debug("Successfully received HTTP Response from " + targetUrl);
										Logger.Debug("Response Time = " + ((int)resultTime.TotalMilliseconds));
									}
									dto.setResponseTime(((int)resultTime.TotalMilliseconds).ToString());
									break; //Response Received. Exit out of loop
								}
								catch (WebException wexception)
								{									
									// For an HTTP error status such as 404 or 401, WebException
									// carries the response, so its code is still graded below; for
									// timeouts or refused connections Response is null and the
									// check fails.
									response = (HttpWebResponse)wexception.Response;
									if (Logger.IsDebugEnabled)
									{
										Logger.Debug(wexception.Message);
									}
									// A failed name lookup reports 0 ms rather than the time spent
									// waiting.
									if (wexception.Status == WebExceptionStatus.NameResolutionFailure)
									{
										dto.setResponseTime("0");	
									}
									else
									{
										TimeSpan resultTime = DateTime.Now - scanStart;
										dto.setResponseTime(((int)resultTime.TotalMilliseconds).ToString());
									}
									break;  //No response was received, exit out of loop
								}
							}

							String responseCode = null;
							String statusDescription = null;
							if (response != null)
							{
								// The numeric form of the status, e.g. HttpStatusCode.NotFound
								// becomes "404".
								responseCode = Convert.ToInt32((response).StatusCode).ToString();
								statusDescription = response.StatusDescription;
								if (Logger.IsDebugEnabled)
								{
									Logger.DebugFormat("{0} returned status code of {1} - {2}", targetUrl, responseCode, statusDescription);
								}
							}

							//Run tests only if there are no errors
							if (string.IsNullOrEmpty(dto.errorString))
							{					
								if (!string.IsNullOrEmpty(responseCode))
								{
									// Normal is tested before warning, so a code listed in both is
									// graded normal; the test is a substring search, so with a
									// normal list of "200,302" a 302 is normal.
									if (normal_code.Contains(responseCode))
									{
										if (Logger.IsDebugEnabled)
										{
											Logger.Debug("Availability succeeded: Normal code returned.");
										}
										dto.setAvailability(NORMAL);
									}
									else if (warning_code.Contains(responseCode))
									{
										if (Logger.IsDebugEnabled)
										{
											Logger.Debug("Availability succeeded: Warning code returned.");
										}
										dto.setAvailability(WARNING);
									}
									else
									{
										if (Logger.IsDebugEnabled)
										{
											Logger.Debug("Availability failed: Failed code returned.");
										}
										dto.setAvailability(FAILED);
									}
									dto.setSingleOutputValue("HTTP_STATUSCODE", responseCode);
									// A 401 reports login failed while availability still follows
									// the code lists.
									if (responseCode == "401") {
										dto.setSingleOutputValue("HTTP_LOGIN", FAILED);
									}
                                    else {
                                        dto.setSingleOutputValue("HTTP_LOGIN", NORMAL);
                                    }
								}
								else 
								{
									// No response at all: status 0 and every output failed.
									if (Logger.IsDebugEnabled)
									{
										Logger.Debug("Availability failed: No return code returned.");
									}
									dto.setAvailability(FAILED);
									dto.setSingleOutputValue("HTTP_STATUSCODE", "0");
                                    dto.setSingleOutputValue("HTTP_LOGIN", FAILED);
								}
								//Regular Expression
								if (response != null)
								{
									// With no content pattern configured, content counts as
									// matched whenever any response arrived.
									if (!parameter.Contains(Keys.CONTENT_REGEX))
									{
										dto.setSingleOutputValue("HTTP_CNTMATCHED", NORMAL);
									}
									else
									{
										// Reads the whole body; if that read throws,
										// processWTSSearch sets a "201 " error, and the reply then
										// carries only that error.
										TCPHelper.processWTSSearch(response, dto, (string) parameter[Keys.CONTENT_REGEX], "HTTP_CNTMATCHED");
									}
								}
								else
								{
									dto.setSingleOutputValue("HTTP_CNTMATCHED", FAILED);
								}
							}						

							
						}
						else 
						{
							if (Logger.IsDebugEnabled)
							{
								Logger.Debug("Availability failed: DNS could not be resolved.");
							}
							// A DNS failure still fills every output, so the server gets a full
							// set of values.
							dto.setAvailability(FAILED);	
							dto.setResponseTime("0");
							dto.setSingleOutputValue("HTTP_STATUSCODE", "0");
                            dto.setSingleOutputValue("HTTP_LOGIN", FAILED);
							dto.setSingleOutputValue("HTTP_CNTMATCHED", FAILED);												
						}

						// Holds the last Location followed, or an https one that was not
						// followed.
						if (!String.IsNullOrEmpty(redirectURL)) 
						{
							dto.setSingleOutputValue("HTTP_REDIRECT_URL", redirectURL);
						}
						else 
						{
							// Also the value after a DNS failure, since no request was sent.
							dto.setSingleOutputValue("HTTP_REDIRECT_URL", "No redirection");
						}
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
			finally
			{
				// Closes the final response here, including one taken from a WebException.
				if (response != null)
				{
					response.Close();
				}
			}			

			DTOResponse result = TCPHelper.MakeServerResponse(dto);

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("Scan completed for HTTP task: " + taskId);
			}
						
			return result;
		}
		
		/// <summary>
		/// Names the availability, response-time and DNS output keys for HTTP scans and hands them
		/// to the dto with the given prefix; Execute passes an empty prefix.
		/// </summary>
		protected TcpDto BuildScandDetailKeys(TcpDto dto, string prefix)
        {
            String available = "HTTPA";
            String responseTime = "HTTPT";
            String dnsResolved = "HTTP_DNSR";

            dto.setKeys(prefix, available, responseTime, dnsResolved);

            return dto;
        }

		/// <summary>
		/// The warning list is checked first, so when both lists are missing only the warning key
		/// is named. The task id is appended after errorString is set, so it appears in the log but
		/// not in the stored error. When both lists are present, errorString is cleared to null.
		/// </summary>
		protected TcpDto ValidateAdditonalInput(System.Collections.Hashtable additionalParam, TcpDto dto)
        {
            String normal_code = (String) additionalParam[Keys.NORMAL_RESPONSECODE];						
			String warning_code = (String) additionalParam[Keys.WARNING_RESPONSECODE];						

            StringBuilder sb = new StringBuilder(64);
            sb.Append(ErrorCode.INVALID_PARAM);
            bool errorInput = false;

            if (String.IsNullOrEmpty(warning_code))
            {
                sb.Append(Keys.WARNING_RESPONSECODE);
                errorInput = true;
            }
            else if (String.IsNullOrEmpty(normal_code))
            {
                sb.Append(Keys.NORMAL_RESPONSECODE);
                errorInput = true;
            }

            if (errorInput) {
                    dto.errorString = sb.ToString();
                    sb.Append(" TaskID= " + dto.taskId);

                    if (Logger.IsErrorEnabled) {
                        Logger.Error(sb.ToString());
                    }
                } else {
                    dto.errorString = null;
                }

	        return dto;
        }
		
		protected string GenerateFullURL(string uri, string initialURL, TcpDto dto)
		{			
			string targetUrl = "";

            Uri testURI;
            try {
                testURI = new Uri(initialURL);
                if (testURI.Scheme != "http") {
                    targetUrl = "http://" + testURI.Host + testURI.PathAndQuery;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("GenerateFullURL: " + initialURL + " -> URL is not a proper HTTP URL.");
                    }
                    return targetUrl;
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("GenerateFullURL: " + initialURL + " -> URL has proper format.");
                }
                return initialURL;
            }
			catch (UriFormatException)  //If it fails, then it does not have the proper URI - usually GET with MD
			{
                // A url that is not absolute is tested for a leading resolvable host name.
                bool uriExists = false;
                // Drops everything up to and including the first slash, e.g. "../x/y" becomes
                // "x/y" and "/status" becomes "status".
                if(initialURL.StartsWith("/") || initialURL.StartsWith("./") || initialURL.StartsWith("../")) {
                    initialURL = initialURL.Substring(initialURL.IndexOf('/') + 1);    //Strip the beginning off
                }
                // Only one trailing slash is removed.
                if (initialURL.EndsWith("/")) {
                    initialURL = initialURL.Substring(0, initialURL.LastIndexOf('/')); //Strip the ending off
                }

                string clienthost = "";
                // A slash at index 0 is not taken as the end of a host, so the whole text is then
                // tested as the host.
                if(initialURL.IndexOf('/') > 0) {
                    clienthost = initialURL.Substring(0, initialURL.IndexOf('/'));
                } else {
                    clienthost = initialURL;
                }

                //	Check if the clienthost is a valid host name
                System.UriHostNameType type = Uri.CheckHostName(clienthost);
				if (type != UriHostNameType.Unknown)
				{
					try
					{
						// Lookup errors are swallowed, leaving the url treated as a path on the
						// target.
						IPHostEntry hostEntry = Dns.GetHostEntry(clienthost);
						if (hostEntry != null && hostEntry.AddressList.Length > 0)
						{
							uriExists = true;
                            if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("GenerateFullURL: " + initialURL + " -> URL is an absolute path.");
							}
						}
					}
					catch (Exception) {}
				}
				else
				{
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("GenerateFullURL: " + initialURL + " -> URL is a relative path.");
					}
				}

				if(uriExists) {
                    targetUrl = "http://" + initialURL;
                } else {
                    targetUrl = "http://" + uri + ":" + dto.port + "/" + initialURL;				
                }
            }

			return targetUrl;
		}

		/// <summary>
		/// DNS success is judged from the host in the configured url, not from the target. A null
		/// url, or a host that Uri.CheckHostName does not recognize, falls back to
		/// TCPHelper.ResolveDns on the target; an empty url also takes that route because new
		/// Uri("") throws and the empty host is unknown. Unlike the helper, this keeps every
		/// address returned, IPv6 included.
		/// </summary>
		protected TcpDto ResolveDns(TcpDto dto, String url)
		{
            string urlString = "";

            if (url == null) {
                return TCPHelper.ResolveDns(dto);
            }
            IPHostEntry hostEntry;
            IPAddress address;


            //url could be a full path and we may resolve this hostname directly
		    if (IPAddress.TryParse(dto.targetUri, out address))
			{                    
				Logger.Debug("ResolveDns: Skipping DNS Check as it is an IP.");
				dto.setDnsResponseValue(NORMAL);
				dto.DnsResolved = true;
                dto.ipEntries = new IPAddress[] { address };
                return dto;
			}

            try {
                Uri uriTest = new Uri(url);
                urlString = uriTest.Host;
            } catch (UriFormatException) {   //For GET with MD
                urlString = url;
                //Strip everything off the child directories
                if (urlString.IndexOf('/') >= 0) {
                    urlString = urlString.Substring(0, urlString.IndexOf('/'));
                }
            }

			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("ResolveDns: Checking hostname " + urlString);
			}

			try
			{
				System.UriHostNameType type = Uri.CheckHostName(urlString);
				if (type != UriHostNameType.Unknown)
				{
					try
					{
						hostEntry = Dns.GetHostEntry(urlString);
						// If the lookup returns no addresses, nothing is set here.
						if (hostEntry != null && hostEntry.AddressList.Length > 0)
						{
							dto.setDnsResponseValue(NORMAL);
							dto.DnsResolved = true;							
                            dto.ipEntries = hostEntry.AddressList;
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("ResolveDns: URL is an absolute path.");
							}
						}
					}
					catch (Exception exception)
					{	
						if (Logger.IsErrorEnabled)
						{
							Logger.Error(dto.targetUri, exception);
						}
						// A lookup failure is recorded here and not passed on, so the target
						// fallback below runs only for an unrecognized host; DnsResolved is not
						// set on this path.
						dto.setDnsResponseValue(FAILED);	
					}										
				}
				else
				{
					// Thrown only to reach the target fallback in the outer catch.
					throw new Exception("ResolveDns: URL is a relative path.");
				}
			}
			catch (Exception exception)
			{
				if (Logger.IsDebugEnabled)
				{
					Logger.DebugFormat(exception.Message);
				}
				//Make assumption that URL is a relative path, and we will have only the target
				dto = TCPHelper.ResolveDns(dto);				
			}
			return dto;
		}		
	}
}
