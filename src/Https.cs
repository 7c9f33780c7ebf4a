/*
 * Checks an HTTPS endpoint for one task and reports availability, latency, status code, login
 * result, content match, certificate validity, days to certificate expiry and the redirect target.
 * Execute reads credentials and response-code lists, validates them, resolves DNS with the
 * URL-aware ResolveDns, and builds the first URL with GenerateFullURL. It then follows redirects
 * by hand, sharing one cookie container and timing each hop, and classifies the last response
 * against the normal and warning code lists. The certificate is then taken from the final URL's
 * ServicePoint. One of two validation callbacks is chosen per request, depending on whether
 * credentials were attached.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace com.branovik.agent.module.tcp
{
    public class Https : NBaseModule
    {
		/// <summary>
		/// These three strings are the values written to availability and to the login,
		/// content-match and certificate outputs.
		/// </summary>
		private static string FAILED = "0";
        private static string NORMAL = "1";
        private static string WARNING = "2";

        public Https()
        {
            this.moduleName = "TCPModule.dll";
        }

        #region BaseModule Member
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            TcpDto dto = null;

            string currentTime = Utility.GetCurrentTimeString();
            string taskId = Keys.ZEROSTRING;
            string normalResponseCode, warningResponseCode, sURI;

            string theDomain = String.Empty;
            string userName = String.Empty;
            string password = String.Empty;
            string authType = String.Empty;
            String RedirectLocation = String.Empty;

			// Declared outside the try so that the finally block can close the last response,
			// whichever path ends the scan.
			HttpWebResponse httpCallResponse = null;
            // One container serves every request in the redirect chain, so cookies set by one hop
            // are sent on the following hops.
            CookieContainer httpSessionCookies = new CookieContainer();
			try
			{
				Hashtable parameterMap = taskParameter.getTaskParameter();
				taskId = parameterMap[Keys.TASK_ID].ToString();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Preparing to scan HTTPS task: " + taskId);
                }
				dto = new TcpDto(taskId);
				dto.scanTime = currentTime;
				normalResponseCode = (String)parameterMap[Keys.NORMAL_RESPONSECODE];
				warningResponseCode = (String)parameterMap[Keys.WARNING_RESPONSECODE];

                sURI = (String)parameterMap[Keys.HTTP_URL];

                if(parameterMap.ContainsKey(Keys.HTTP_USERNAME))
                {
                    userName = (string)parameterMap[Keys.HTTP_USERNAME];
                    if (userName.Contains(@"\"))
                    {
                        theDomain = userName.Substring(0, userName.IndexOf('\\'));
                        userName = userName.Substring(userName.IndexOf('\\')+1);
                    }
                }
                if(parameterMap.ContainsKey(Keys.HTTP_PASSWORD))
                {
                    password = (string)parameterMap[Keys.HTTP_PASSWORD];
                }
                if(parameterMap.ContainsKey(Keys.HTTP_AUTHTYPE))
                {
                    authType = (string)parameterMap[Keys.HTTP_AUTHTYPE];
                    authType.Trim();
                }

				// Keys are set before validation so that error responses still carry the HTTPS
				// result key names.
				dto = BuildScandDetailKeys(dto, String.Empty);
				if (dto.BasicValidate(parameterMap))
				{
					dto = ValidateAdditonalInput(parameterMap, dto);

					if (dto.errorString == null)
					{
                        // Handle host headers. Check DNS for a valid address using full URL path.
                        dto = ResolveDns(dto, sURI);
                        if(dto.DnsResolved)
                        {
                            string connectUrl = dto.targetUri;

                            if (!String.IsNullOrEmpty(sURI))
                            {
                                // This check handles the possibility that the host header is in a different host but a clean test is still recorded
                                connectUrl = GenerateFullURL(connectUrl, sURI, dto);
                            }
                            else
                            {
                                connectUrl = "https://" + connectUrl + ":" + dto.port;
                            }
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("Sending HTTPS Request to " + connectUrl);
                            }

                            string statusCode = null;
                            // The authority, meaning host plus port, is recorded before any
                            // redirect changes connectUrl, and it fixes which hops may receive
                            // credentials.
                            String firstAuthority = new Uri(connectUrl).Authority;
                            int redirects = 0;

                            // After as many hops as MaximumAutomaticRedirections allows, the last redirect is classified.
                            while (true)
                            {
                                // Each pass is one request. The loop repeats only through the
                                // continue statements for redirects it follows, and every other
                                // outcome ends in break.
                                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(connectUrl);

                                // Credentials go only to the first url's host and port.
                                if (!String.IsNullOrEmpty(userName) && httpRequest.RequestUri.Authority == firstAuthority)
                                {
                                    if(String.IsNullOrEmpty(authType))
                                    {
                                        if (Logger.IsErrorEnabled)
                                        {
                                            Logger.Error("Parameter http_authentication_type is empty, but username is not, set it to Basic by default");
                                        }
                                        authType = "Basic";
                                    }

                                    NetworkCredential myNetworkCredential;
                                    if (String.IsNullOrEmpty(theDomain))
                                    {
                                        myNetworkCredential = new NetworkCredential(userName, password);
                                    }
                                    else
                                    {
                                        myNetworkCredential = new NetworkCredential(userName, password, theDomain);
                                    }
                                    // Credentials are attached only while the hop's authority
                                    // equals the first URL's, so a redirect to "otherhost" or to
                                    // another port goes out without them.
                                    httpRequest.Credentials = myNetworkCredential;
                                }
                                // The timeout setting is in seconds and HttpWebRequest takes
                                // milliseconds, so a value of 10 becomes 10000.
                                httpRequest.Timeout = dto.timoutValue * 1000;
                                httpRequest.UserAgent = "Network Software Probe";

                                // Check for a redirect. We will add Cookies manually in the case of a redirect
                                // to preserve our own session cookies.

                                httpRequest.AllowAutoRedirect = false;

                                // The container also gathers the cookies each response sets.
                                httpRequest.CookieContainer = httpSessionCookies;

                                // Requests that carry credentials get
                                // SelfSignedCertificateHandler, which rejects most chain problems;
                                // requests without credentials get IgnoreCertificateErrorHandler,
                                // which returns true for every certificate.
                                if (httpRequest.Credentials != null)
                                {
                                    httpRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(SelfSignedCertificateHandler);
                                }
                                else
                                {
                                    httpRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(IgnoreCertificateErrorHandler);
                                }

                                // The clock restarts on each hop, so the reported response time
                                // covers only the final request, not the whole redirect chain.
                                DateTime timeSend = DateTime.Now;

                                try
                                {
                                    // With automatic redirects off, a 3xx reply comes back here as
                                    // a normal response; error statuses such as 404 or 500 raise
                                    // WebException, and its Response is read in the catch below.
                                    httpCallResponse = (HttpWebResponse)httpRequest.GetResponse();

                                    // In the case of a redirect, attempt to retrieve the new server URL
                                    
                                    if(httpCallResponse.Headers["Location"] != null && redirects++ < httpRequest.MaximumAutomaticRedirections)
                                    {
                                        // redirects++ is compared before it increments, so hops
                                        // are followed while the count so far is below the
                                        // request's MaximumAutomaticRedirections; after that the
                                        // response with the Location header is timed and
                                        // classified as final.
                                        RedirectLocation = httpCallResponse.Headers["Location"].ToString();

                                        // If the location header gives an absolute URL, split it.
                                        try
                                        {
                                            // An absolute Location parses; a relative one such as
                                            // "/login" makes the Uri constructor throw, which
                                            // sends control to the relative-path branch below.
                                            Uri newUri = new Uri(RedirectLocation);

                                            // An http Location is logged but not followed, so
                                            // control falls through and this 3xx response is
                                            // classified as the final result.
                                            if (newUri.Scheme == "http")
                                            {
                                                if (Logger.IsWarnEnabled)
                                                {
                                                    Logger.Warn("Redirected to unsecure site: " + RedirectLocation);
                                                }
                                            }
                                            else
                                            {
                                                connectUrl = RedirectLocation;

                                                // Keep the session cookies for the new target
                                                httpSessionCookies.Add(new Uri(connectUrl), httpCallResponse.Cookies);
                                                // Closing before continue matters because the next
                                                // pass overwrites httpCallResponse, which would
                                                // leave this connection open.
                                                httpCallResponse.Close();

                                                // Redirect to the new address. Re-create the httpRequest URL
                                                continue;
                                            }

                                        }
                                        catch (Exception) 
                                        { 
                                            // Not an absolute path location, either a relative path or invalid.
                                            try
                                            {
                                                Uri currentUri = new Uri(connectUrl);
                                                // It's a relative path, append the host portion to the relative path.
                                                connectUrl = "https://" + currentUri.Authority + RedirectLocation;
                                                httpSessionCookies.Add(currentUri, httpCallResponse.Cookies);
                                                httpCallResponse.Close();
                                                continue;
                                            }
                                            catch (Exception) { }
                                        }
                                    }
                                    
                                    // Reached for a response without Location, an http Location, a
                                    // spent redirect count or a Location that could not be turned
                                    // into a URL; this is the last hop's time.
                                    TimeSpan timeRTT = DateTime.Now - timeSend;

                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug("Successfully received HTTP Response from " + connectUrl);
                                        Logger.Debug("Response Time= " + (long)timeRTT.TotalMilliseconds);
                                    }

                                    dto.setResponseTime(((long)timeRTT.TotalMilliseconds).ToString());
                                    break;
                                }
                                catch (System.Net.WebException e)
                                {
                                    // For HTTP error statuses the exception carries the server's
                                    // response, so the status can still be classified; for connect
                                    // or timeout failures Response is null, which later gives
                                    // status "0" and FAILED.
                                    httpCallResponse = (HttpWebResponse)e.Response;

                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug(e.Message);
                                    }

                                    // Do not update time in case of name resolution failure.
                                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        dto.setResponseTime("0");
                                    }
                                    else
                                    {
                                        TimeSpan timeRTT = DateTime.Now - timeSend;
                                        dto.setResponseTime(((long)timeRTT.TotalMilliseconds).ToString());
                                    }

                                    // Any WebException ends the chain, even when its response
                                    // holds a Location header.
                                    break;
                                }
                            }

                            if (httpCallResponse != null)
                            {
                                // The enum is converted to its number, so HttpStatusCode.NotFound
                                // becomes "404".
                                statusCode = Convert.ToInt32(httpCallResponse.StatusCode).ToString();
                            }

                            if (string.IsNullOrEmpty(dto.errorString))
                            {
                                // Codes are matched as substrings of the configured lists, so
                                // "200" matches a normal list of "200,302". Normal is tested
                                // first, so a code in both lists counts as normal.
                                if (!String.IsNullOrEmpty(statusCode))
                                {
                                    // Check if the retrieved http code matches any of the known result codes.

                                    if (normalResponseCode.Contains(statusCode))
                                    {
                                        if (Logger.IsDebugEnabled)
                                        {
                                            Logger.Debug("Availability succeeded: Normal code returned.");
                                        }
                                        dto.setAvailability(NORMAL);
                                    }
                                    else if (warningResponseCode.Contains(statusCode))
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

                                    dto.setSingleOutputValue("HTTPS_STATUSCODE", statusCode);
                                    
                                    // Check for unauthorized conditions
                                    
                                    if (statusCode == "401")
                                    {
                                        // Only 401 marks the login as failed; any other code, 403
                                        // included, reports login NORMAL.
                                        dto.setSingleOutputValue("HTTPS_LOGIN", FAILED);
                                    }
                                    else
                                    {
                                        dto.setSingleOutputValue("HTTPS_LOGIN", NORMAL);
                                    }
                                }
                                else
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug("Availability failed: No return code available.");
                                    }
                                    dto.setAvailability(FAILED);
                                    dto.setSingleOutputValue("HTTPS_STATUSCODE", "0");
                                    dto.setSingleOutputValue("HTTPS_LOGIN", FAILED);
                                }

                                // Content is checked only when a response exists. Without a
                                // CONTENT_REGEX parameter the content counts as matched.
                                if (httpCallResponse != null)
                                {
                                    if (parameterMap.Contains(Keys.CONTENT_REGEX))
                                    {
                                        // The pattern and the output key are passed together with
                                        // the final response, which is the only response content
                                        // searched.
                                        TCPHelper.processWTSSearch(httpCallResponse, dto, (String)parameterMap[Keys.CONTENT_REGEX], "HTTPS_CNTMATCHED");
                                    }
                                    else
                                    {
                                        dto.setSingleOutputValue("HTTPS_CNTMATCHED", NORMAL);
                                    }
                                }
                                else
                                {
                                    dto.setSingleOutputValue("HTTPS_CNTMATCHED", FAILED);
                                }

                                // connectUrl now holds the last hop's URL, so the certificate
                                // comes from the host that gave the final response, not
                                // necessarily the first one.
                                Uri httpsAddress = new Uri(connectUrl);
                                // ServicePointManager keeps one service point per scheme, host and
                                // port; its Certificate is the one from the latest TLS connection
                                // to that point, or null when none was made.
                                ServicePoint sp = ServicePointManager.FindServicePoint(httpsAddress);
                                X509Certificate2 myCert = null;

                                // Get the certificate of the current service point.
                                if (sp.Certificate != null)
                                {
                                    myCert = new X509Certificate2(sp.Certificate);
                                }

                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("Current ServicePoint Connections: {0}", sp.CurrentConnections);
                                }
                                if (sp.Certificate != null && myCert != null)
                                {
                                    // Parse certificate chain.
                                    if (myCert.Verify())
                                    {
                                        // Verify runs the platform's basic chain validation on its
                                        // own terms, so a self-signed certificate accepted by a
                                        // callback during the request still reports FAILED here.
                                        dto.setSingleOutputValue("HTTPS_CRT", NORMAL);
                                    }
                                    else
                                    {
                                        dto.setSingleOutputValue("HTTPS_CRT", FAILED);
                                    }

                                    // The expiry string is parsed back into a DateTime, and Days
                                    // truncates: 10.9 days left gives 10, and an expired
                                    // certificate gives a negative number.
                                    DateTime expiration = Convert.ToDateTime(myCert.GetExpirationDateString());
                                    TimeSpan remaining = expiration - DateTime.Now;
                                    dto.setSingleOutputValue("HTTPS_CRTEXP", Convert.ToString(remaining.Days));
                                }
                                else
                                {
                                    dto.setSingleOutputValue("HTTPS_CRT", FAILED);
                                    dto.setSingleOutputValue("HTTPS_CRTEXP", "0");
                                }
                            }
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("Availability failed: DNS could not be resolved.");
                            }

                            // DNS failure fills the same outputs as the success path with failure
                            // values, so the response has the same keys either way.
                            dto.setAvailability(FAILED);
                            dto.setResponseTime("0");
                            dto.setSingleOutputValue("HTTPS_CRT", FAILED);
                            dto.setSingleOutputValue("HTTPS_CRTEXP", "0");
                            dto.setSingleOutputValue("HTTPS_CNTMATCHED", FAILED);
                            dto.setSingleOutputValue("HTTPS_STATUSCODE", "0");
                            dto.setSingleOutputValue("HTTPS_LOGIN", FAILED);
                        }

                        // Write the redirect location

                        if (String.IsNullOrEmpty(RedirectLocation))
                        {
                            // RedirectLocation holds the last Location header seen, including one
                            // that was not followed, such as an http target or one past the
                            // redirect limit.
                            dto.setSingleOutputValue("HTTPS_REDIRECT_URL", "No redirection");
                        }
                        else
                        {
                            dto.setSingleOutputValue("HTTPS_REDIRECT_URL", RedirectLocation);
                        }
					}
				}
			}
			catch (System.Exception err)
			{
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(err);
                }

                // The exception can come before the DTO exists, so a new one is created to carry
                // the 201 error text.
                if (dto == null)
                {
                    dto = new TcpDto(taskId);
                }
                dto.errorString = "201 " + err.Message;
			}
			finally
			{
				if (httpCallResponse != null)
				{
					// This closes whatever response the last hop left open, including the error
					// response taken from a WebException.
					httpCallResponse.Close();
				}
			}

			DTOResponse returnValue = TCPHelper.MakeServerResponse(dto);

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Scan completed for HTTPS task: " + taskId);
            }

            return returnValue;
        }

        protected TcpDto BuildScandDetailKeys(TcpDto dto, String prefix)
        {
            dto.setKeys(prefix, "HTTPS_AVAILABILITY", "HTTPS_LATENCY", "HTTPS_DNSR");
            return dto;
        }

        /// <summary>
        /// The warning list is checked before the normal list, and only the first missing one is
        /// named in the error.
        /// </summary>
        protected TcpDto ValidateAdditonalInput(Hashtable additionalParam, TcpDto dto)
        {
            String normalResponseCode = (String)additionalParam[Keys.NORMAL_RESPONSECODE];
            String warningResponseCode = (String)additionalParam[Keys.WARNING_RESPONSECODE];

            StringBuilder message = new StringBuilder(ErrorCode.INVALID_PARAM);
            bool foundError = false;

            if (String.IsNullOrEmpty(warningResponseCode))
            {
                message.Append(Keys.WARNING_RESPONSECODE);
                foundError = true;
            }
            else if (String.IsNullOrEmpty(normalResponseCode))
            {
                message.Append(Keys.NORMAL_RESPONSECODE);
                foundError = true;
            }
            if (foundError)
            {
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
            }
            return dto;
        }

        // Generates a full URL from a relative path and initial URL
        protected String GenerateFullURL(String uri, String initialURL, TcpDto dto)
        {
            // uri is the device target and initialURL is the configured URL. The empty default is
            // never returned, because both the try and the catch assign or return a value.
            String fullUrl = "";

            try
            {
                // Attempt to parse the URI as an absolute path (If valid, we will stop here)
                Uri initialUri = new Uri(initialURL);

                // In case of requesting HTTPS on port 80
                if (!(initialUri.Scheme == "https"))
                {
                    // Extract the authority sections manually and change schemes, then rebuild
                    fullUrl = "https://" + initialUri.Authority + initialUri.PathAndQuery;

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("GenerateFullURL: {0} -> URL is not a proper HTTPS URL.", initialURL);
                    }

                    return fullUrl;
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("GenerateFullURL: {0} -> URL has proper format.", initialURL);
                    }
                    return initialURL;
                }
            }
            catch (UriFormatException)
            {
                // Eliminates ugly URIs or relative paths that would cause a bad request
                bool isAbsolutePath = false;
                // Removes everything up to and including the first slash, so "./a/b" becomes
                // "a/b", "../a" becomes "a" and "/a" becomes "a".
                if (initialURL.StartsWith(@"/") ||
                    initialURL.StartsWith(@"./") ||
                    initialURL.StartsWith(@"../"))
                {
                    initialURL = initialURL.Substring(initialURL.IndexOf('/') + 1);
                }
                // Only one trailing slash is removed, so "host/path/" becomes "host/path".
                if (initialURL.EndsWith(@"/"))
                {
                    initialURL = initialURL.Substring(0, initialURL.LastIndexOf('/'));
                }

                // Attempt to distinguish relative from absolute path
                string domain = "";
                

                // After the leading slash is stripped, the text before the first remaining slash
                // is taken as a candidate host name; with no slash, the whole string is the
                // candidate.
                if (initialURL.IndexOf('/') > 0)
                {
                    domain = initialURL.Substring(0, initialURL.IndexOf('/'));
                }
                else
                {
                    domain = initialURL;
                }

                // CheckHostName accepts any text in valid DNS or IP form, so a segment like
                // "status" still goes to a DNS lookup, and only a failed lookup leaves it
                // relative.
                UriHostNameType hostType = Uri.CheckHostName(domain);

                if (hostType != UriHostNameType.Unknown)
                {
                    // Check the first part of the relative path for valid DNS.
                    try
                    {
                        // Lookup failures are swallowed, which leaves isAbsolutePath false and
                        // treats the text as a path on the device.
                        IPHostEntry ipEntries = Dns.GetHostEntry(domain);

                        if (ipEntries != null && ipEntries.AddressList.Length > 0)
                        {
                            isAbsolutePath = true;
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("GenerateFullURL: {0} -> URL is an absolute path.", initialURL);
                            }
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    // This is a relative path
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("GenerateFullURL: {0} -> URL is a relative path.", initialURL);
                    }
                }

                // Assemble the URL
                if (isAbsolutePath)
                {
                    fullUrl = "https://" + initialURL;
                }
                else
                {
                    fullUrl = "https://" + uri + ":" + dto.port + "/" + initialURL;
                }
            }
            return fullUrl;
        }

        // Extends the existing implementation by considering the host column for this check in case there is any name resolution
        protected TcpDto ResolveDns(TcpDto dto, String url)
        {
            // Picks the host to resolve from the URL instead of the device target when the URL
            // names one. It falls back to TCPHelper.ResolveDns when the URL is null or its host
            // text is not a valid host name.
            String dnsrName = "";
            // For backward compatibility
            if (url == null)
            {
                return TCPHelper.ResolveDns(dto);
            }

            // If this is ip Address, return success without checking.

            System.Net.IPAddress address;
            // When the device target is an IP address, no lookup is made, even if the URL names a
            // different host.
            if (System.Net.IPAddress.TryParse(dto.targetUri, out address))
            {
                Logger.Debug("ResolveDns: Skipping DNS Check as it is an IP.");
                dto.setDnsResponseValue(NORMAL);
                dto.DnsResolved = true;
                dto.ipEntries = new System.Net.IPAddress[] { address };
                return dto;
            }

            try
            {
                // An absolute URL gives its Host. Otherwise the text before the first slash is
                // used, so "web.example.com/status" gives "web.example.com".
                Uri dnsrURL = new Uri(url);
                dnsrName = dnsrURL.Host;
            }
            catch (UriFormatException)
            {
                dnsrName = url;
                if (dnsrName.IndexOf('/') >= 0)
                {
                    dnsrName = dnsrName.Substring(0, dnsrName.IndexOf('/'));
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ResolveDns: Checking hostname {0}", dnsrName);
            }

            try
            {
                UriHostNameType hostType = Uri.CheckHostName(dnsrName);
                if (hostType != UriHostNameType.Unknown)
                {
                    // We have an absolute path

                    try
                    {
                        IPHostEntry ipEntries = Dns.GetHostEntry(dnsrName);

                        // Only a lookup that returns at least one address marks DNS as resolved
                        // and stores the addresses on the DTO.
                        if (ipEntries != null && ipEntries.AddressList.Length > 0)
                        {
                            dto.setDnsResponseValue(NORMAL);
                            dto.DnsResolved = true;
                            dto.ipEntries = ipEntries.AddressList;
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("ResolveDns: URL is an absolute path.");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error(dto.targetUri, exc);
                        }

                        // A failed lookup records FAILED and returns without falling back to the
                        // device target.
                        dto.setDnsResponseValue(FAILED);
                    }
                }
                else
                {
                    // This is thrown on purpose so that the outer catch falls back to resolving
                    // the device target through TCPHelper.ResolveDns.
                    throw new Exception("ResolveDns: URL is a relative path. Attempting to resolve device URI.");
                }
            }
            catch (Exception exc)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(exc.Message);
                }

                return TCPHelper.ResolveDns(dto);
            }

            return dto;
        }

        /// <summary>
        /// Returns true whatever the certificate and its errors; it is attached only to requests
        /// sent without credentials.
        /// </summary>
        private bool IgnoreCertificateErrorHandler(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("IgnoreCertificateErrorHandler: Certificate is self-signed. Ignoring.");
            }

            return true;
        }

        /// <summary>
        /// Accepts a certificate with no policy errors. When the only error flag is chain errors,
        /// it accepts the certificate if every chain status is NoError, or is UntrustedRoot on a
        /// certificate whose issuer equals its subject. A name mismatch, a missing certificate or
        /// chain errors mixed with other flags return false.
        /// </summary>
        private bool SelfSignedCertificateHandler(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if(sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("SelfSignedCertificateHandler: Certificate has no policy errors.");
                }
                return true;   
            }

            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                bool chainIsBad = false;
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    switch (status.Status)
                    {
                        case X509ChainStatusFlags.NoError:
                            break;
                        case X509ChainStatusFlags.UntrustedRoot:
                            // Issuer equal to subject is the self-signed test here; an untrusted
                            // root under a certificate issued by someone else marks the chain bad.
                            if (certificate.Issuer != certificate.Subject)
                                chainIsBad = true;
                            break;
                        default:
                            chainIsBad = true;
                            break;
                    }
                }
                if (!chainIsBad)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("SelfSignedCertificateHandler: Certificate is self-signed. Ignoring.");
                    }

                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
