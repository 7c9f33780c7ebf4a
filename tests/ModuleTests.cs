/*
 * Runs each TCP module through Execute with a task map, as the agent does, against servers this
 * class starts on the loopback address, then checks the cooked values by scan detail name. Run
 * turns name=value strings into that map, always adds task id 42, and flattens the first result
 * into a dictionary. Plain sockets stand in for banner services, HttpListener answers http and an
 * SslStream loop answers https, each on a background task. Every server is started before the
 * module runs and stopped or disposed after Run returns, so the module always finds it listening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using Xunit;

namespace com.branovik.agent.module.tcp.tests
{
	/// <summary>Runs each module as the agent does, against services started here on 127.0.0.1.</summary>
	public class ModuleTests
	{
		// The cooked values of the module's response; the error message, if any, under "error".
		private static Dictionary<string, string> Run(NBaseModule module, params string[] parameters)
		{
			// The task id goes in first, so a later "task_id=..." parameter would overwrite it and
			// fail the assertion below.
			Hashtable map = new Hashtable();
			map[Keys.TASK_ID] = "42";
			foreach (string parameter in parameters)
			{
				// Only the first '=' splits, so "content_regex=a=b" gives the value "a=b"; a
				// parameter with no '=' makes Substring throw.
				int equals = parameter.IndexOf('=');
				map[parameter.Substring(0, equals)] = parameter.Substring(equals + 1);
			}
			// Only the first T_Data of the response is checked.
			T_Data data = module.Execute(new DTORequest(map)).getTaskResult()[0];
			Assert.Equal("42", data.TaskID);

			Dictionary<string, string> values = new Dictionary<string, string>();
			// The error goes under its own key so a test can require it to be the only entry.
			if (data.ErrorMessage != null)
			{
				values["error"] = data.ErrorMessage;
			}
			// A null Cooked counts as none; a scan detail that repeats keeps its last value.
			foreach (T_Cooked cooked in data.Cooked ?? new T_Cooked[0])
			{
				values[cooked.ScanDetail] = cooked.CookedData;
			}
			return values;
		}

		private static TcpListener Listen()
		{
			// Port 0 lets the system choose a free port, which PortOf reads back once the listener
			// has started.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			return listener;
		}

		private static string PortOf(TcpListener listener)
		{
			return ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
		}

		private static string FreePort()
		{
			// A port is bound and released so HttpListener, which needs the number in its prefix,
			// can take it, and so a connection to it is refused.
			TcpListener listener = Listen();
			string port = PortOf(listener);
			listener.Stop();
			return port;
		}

		// Accepts one connection, sends the banner and returns all that the client sends back.
		private static Task<string> ServeBanner(TcpListener listener, string banner)
		{
			return Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					// An empty banner writes nothing, so the client is the first to send.
					byte[] bytes = Encoding.ASCII.GetBytes(banner);
					stream.Write(bytes, 0, bytes.Length);
					// ReadToEnd returns when the module closes its side, so the task's result is
					// everything it sent, for example "quit\r\n"; the timeout bounds a read that
					// gets nothing.
					stream.ReadTimeout = 10000;
					return new StreamReader(stream).ReadToEnd();
				}
			});
		}

		// Answers each http request on the port with handle until the listener is disposed.
		private static HttpListener ServeHttp(string port, Action<HttpListenerContext> handle)
		{
			HttpListener http = new HttpListener();
			http.Prefixes.Add("http://127.0.0.1:" + port + "/");
			http.Start();
			Task.Run(() =>
			{
				try
				{
					// The loop ends when GetContext throws after the listener is disposed; the
					// catch lets the background task end quietly.
					while (true)
					{
						HttpListenerContext context = http.GetContext();
						handle(context);
						// A handler that sets nothing leaves the default status 200 with an empty
						// body.
						context.Response.Close();
					}
				}
				catch (Exception) { }
			});
			return http;
		}

		/// <summary>
		/// Every https server presents this certificate, and the expiry test computes its expected
		/// days from it.
		/// </summary>
		private static readonly X509Certificate2 Certificate = new X509Certificate2(
			Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "");

		// Answers each https connection with reply(request head) and closes it, until the listener stops.
		private static TcpListener ServeHttps(Func<string, string> reply)
		{
			TcpListener listener = Listen();
			Task.Run(() =>
			{
				try
				{
					while (true)
					{
						using (TcpClient client = listener.AcceptTcpClient())
						using (SslStream ssl = new SslStream(client.GetStream()))
						{
							// Only TLS 1.2 is offered, with no client certificate and no
							// revocation check.
							ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
							StreamReader reader = new StreamReader(ssl);
							string request = "";
							// The request head is read up to its blank line and the body ignored;
							// lines are joined with "\n" so reply can look for a header with
							// Contains.
							for (string line = reader.ReadLine(); !String.IsNullOrEmpty(line); line = reader.ReadLine())
							{
								request += line + "\n";
							}
							// Each connection gets one reply and is then closed by the using
							// blocks, which is why every reply sends "Connection: close".
							byte[] bytes = Encoding.ASCII.GetBytes(reply(request));
							ssl.Write(bytes, 0, bytes.Length);
						}
					}
				}
				catch (Exception) { }
			});
			return listener;
		}

		private static void Reply(HttpListenerContext context, int status, string body)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(body);
			// The status is set before the first write, since the headers go out with it.
			context.Response.StatusCode = status;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		private static Dictionary<string, string> RunHttp(string port, params string[] parameters)
		{
			// The base parameters make 200 normal and 404 a warning and point the URL at /a on the
			// same port; extra parameters are appended, so a repeated name overrides.
			List<string> all = new List<string> { "target_uri=127.0.0.1", "port=" + port, "timeout_val=5",
				"normal_responsecode=200", "warning_responsecode=404", "http_url=http://127.0.0.1:" + port + "/a" };
			all.AddRange(parameters);
			return Run(new Http(), all.ToArray());
		}

		[Fact]
		public void ConnectivityPingsLoopback()
		{
			Dictionary<string, string> values = Run(new Connectivity(), "target_uri=127.0.0.1", "timeout_val=2",
				"interval=10", "packet_number=2", "packet_size=32", "default_ttl=64");
			// No packet of the two sent to loopback may be lost.
			Assert.Equal("0", values["PINGPLP"]);
			Assert.Equal("1", values["PING_DNSR"]);
		}

		[Theory]
		[InlineData(typeof(Ftp), "FTP", "220 ftp ready")]
		[InlineData(typeof(Pop), "POP", "+OK ready")]
		[InlineData(typeof(Smtp), "SMTP", "220 smtp ready")]
		public void BannerMatchedByValidatingStringThenQuit(Type module, string name, string banner)
		{
			TcpListener listener = Listen();
			Task<string> received = ServeBanner(listener, banner + "\r\n");
			Dictionary<string, string> values = Run((NBaseModule)Activator.CreateInstance(module),
				"target_uri=127.0.0.1", "port=" + PortOf(listener), "timeout_val=5", "validating_string=" + banner.Substring(0, 3));
			listener.Stop();
			Assert.Equal("1", values[name + "A"]);
			Assert.Equal("1", values[name + "_DNSR"]);
			Assert.True(int.Parse(values[name + "_RESPONSE"]) >= 0);
			// Result waits for the module to close the connection, and it must have sent exactly
			// one quit line.
			Assert.Equal("quit\r\n", received.Result);
		}

		[Fact]
		public void TelnetConnects()
		{
			TcpListener listener = Listen();
			Task<string> received = ServeBanner(listener, "");
			Dictionary<string, string> values = Run(new Telnet(), "target_uri=127.0.0.1", "port=" + PortOf(listener), "timeout_val=5");
			listener.Stop();
			Assert.Equal("1", values["TELNETA"]);
			Assert.Equal("1", values["TELNET_DNSR"]);
			// With no banner and no validating string the module connects and sends nothing.
			Assert.Equal("", received.Result);
		}

		[Fact]
		public void HttpNormalCode()
		{
			string port = FreePort();
			using (ServeHttp(port, context => Reply(context, 200, "hello world")))
			{
				Dictionary<string, string> values = RunHttp(port, "content_regex=hel+o");
				Assert.Equal("1", values["HTTPA"]);
				Assert.Equal("1", values["HTTP_DNSR"]);
				Assert.Equal("200", values["HTTP_STATUSCODE"]);
				Assert.Equal("1", values["HTTP_LOGIN"]);
				Assert.Equal("1", values["HTTP_CNTMATCHED"]);
				Assert.Equal("No redirection", values["HTTP_REDIRECT_URL"]);
			}
		}

		[Fact]
		public void HttpsReportsSelfSignedCertificate()
		{
			TcpListener listener = ServeHttps(request => "HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
			Dictionary<string, string> values = Run(new Https(), "target_uri=127.0.0.1", "port=" + PortOf(listener),
				"timeout_val=5", "normal_responsecode=200", "warning_responsecode=404");
			listener.Stop();
			Assert.Equal("1", values["HTTPS_AVAILABILITY"]);
			Assert.Equal("200", values["HTTPS_STATUSCODE"]);
			// A self-signed certificate is reported as 0.
			Assert.Equal("0", values["HTTPS_CRT"]);
			Assert.Equal((Certificate.NotAfter - DateTime.Now).Days.ToString(), values["HTTPS_CRTEXP"]);
		}

		// A relative Location stays on the port; the session cookie goes with the next request; a
		// server that keeps redirecting (until its 61st answer) is followed 50 times.
		[Theory]
		[InlineData(true, "200", 2)]
		[InlineData(false, "302", 51)]
		public void HttpsFollowsRelativeLocationWithCookieUpToTheLimit(bool setsCookie, string status, int requests)
		{
			int count = 0;
			// count rises on every request, even one with the cookie; a request carrying the
			// cookie, or any after the 60th, gets 200. With the cookie the first 302 sets it and
			// the second request gets 200, so count is 2; without it 1 request plus 50 follows
			// gives 51, the last answered 302.
			TcpListener listener = ServeHttps(request => ++count > 60 || request.Contains("Cookie: s=1")
				? "HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"
				: "HTTP/1.1 302 Found\r\n" + (setsCookie ? "Set-Cookie: s=1\r\n" : "") + "Location: /b\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
			Dictionary<string, string> values = Run(new Https(), "target_uri=127.0.0.1", "port=" + PortOf(listener),
				"timeout_val=5", "normal_responsecode=200", "warning_responsecode=404");
			listener.Stop();
			Assert.Equal(status, values["HTTPS_STATUSCODE"]);
			Assert.Equal(requests, count);
		}

		[Theory]
		[InlineData(typeof(Telnet), "port")]
		[InlineData(typeof(Pop), "validating_string")]
		[InlineData(typeof(Connectivity), "default_ttl")]
		[InlineData(typeof(Http), "warning_responsecode")]
		public void MissingParameterGivesInvalidParamAndNoValues(Type module, string missing)
		{
			// One list holds every parameter any module needs; each module ignores the ones it
			// does not use, so removing one shows whether it is required.
			List<string> parameters = new List<string> { "target_uri=127.0.0.1", "port=1", "timeout_val=1", "interval=1",
				"packet_number=1", "packet_size=1", "default_ttl=64", "validating_string=+OK", "normal_responsecode=200", "warning_responsecode=404" };
			// The match includes '=', so only the named parameter is removed.
			parameters.RemoveAll(parameter => parameter.StartsWith(missing + "="));
			Dictionary<string, string> values = Run((NBaseModule)Activator.CreateInstance(module), parameters.ToArray());
			Assert.Equal(new[] { "error" }, values.Keys);
			Assert.Equal(ErrorCode.INVALID_PARAM + missing, values["error"]);
		}

		[Fact]
		public void ReplyWithoutValidatingStringIsUnavailableAndNotQuit()
		{
			TcpListener listener = Listen();
			Task<string> received = ServeBanner(listener, "+OK ready\r\n");
			// The banner lacks "-ERR", so the module reports unavailable and sends no quit.
			Dictionary<string, string> values = Run(new Pop(), "target_uri=127.0.0.1", "port=" + PortOf(listener),
				"timeout_val=5", "validating_string=-ERR");
			listener.Stop();
			Assert.Equal("0", values["POPA"]);
			Assert.Equal("", received.Result);
		}

		[Fact]
		public void RefusedConnectionIsUnavailableWithTimeZero()
		{
			// Nothing listens on the released port, so the connection is refused.
			Dictionary<string, string> values = Run(new Telnet(), "target_uri=127.0.0.1", "port=" + FreePort(), "timeout_val=5");
			Assert.Equal("0", values["TELNETA"]);
			Assert.Equal("0", values["TELNET_RESPONSE"]);
		}

		[Theory]
		[InlineData(404, "2", "1")]
		[InlineData(401, "0", "0")]
		public void HttpClassifiesStatusCode(int status, string availability, string login)
		{
			string port = FreePort();
			using (ServeHttp(port, context => Reply(context, status, "hello")))
			{
				Dictionary<string, string> values = RunHttp(port);
				Assert.Equal(status.ToString(), values["HTTP_STATUSCODE"]);
				Assert.Equal(availability, values["HTTPA"]);
				Assert.Equal(login, values["HTTP_LOGIN"]);
			}
		}

		[Fact]
		public void HttpContentNotMatched()
		{
			string port = FreePort();
			using (ServeHttp(port, context => Reply(context, 200, "hello world")))
			{
				Assert.Equal("0", RunHttp(port, "content_regex=goodbye")["HTTP_CNTMATCHED"]);
			}
		}

		[Fact]
		public void HttpFollowsHttpLocationAndReportsHttpsOne()
		{
			string port = FreePort();
			string secure = "https://127.0.0.1:" + port + "/c";
			List<string> paths = new List<string>();
			using (ServeHttp(port, context =>
			{
				paths.Add(context.Request.Url.AbsolutePath);
				context.Response.StatusCode = 302;
				// The first answer redirects over http to /b, the second to an https URL on the
				// same port.
				context.Response.RedirectLocation = paths.Count == 1 ? "http://127.0.0.1:" + port + "/b" : secure;
			}))
			{
				Dictionary<string, string> values = RunHttp(port);
				// The https location is never requested, only reported.
				Assert.Equal(new[] { "/a", "/b" }, paths);
				Assert.Equal("302", values["HTTP_STATUSCODE"]);
				Assert.Equal(secure, values["HTTP_REDIRECT_URL"]);
			}
		}

		// The credentials go to the first host when it asks, and not to another host it redirects to.
		[Fact]
		public void HttpSendsCredentialsOnlyToTheFirstHost()
		{
			string port = FreePort(), other = FreePort();
			List<string> authorizations = new List<string>();
			Action<HttpListenerContext> challenge = context =>
			{
				// A missing header concatenates as empty, giving "port " for an unauthenticated
				// request.
				authorizations.Add(context.Request.Url.Port + " " + context.Request.Headers["Authorization"]);
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"r\"");
				context.Response.StatusCode = 401;
			};
			using (ServeHttp(other, challenge))
			using (ServeHttp(port, context =>
			{
				// The first host challenges a request without credentials and redirects one that
				// has them to the other host.
				if (context.Request.Headers["Authorization"] == null)
				{
					challenge(context);
				}
				else
				{
					authorizations.Add(port + " " + context.Request.Headers["Authorization"]);
					context.Response.StatusCode = 302;
					context.Response.RedirectLocation = "http://127.0.0.1:" + other + "/b";
				}
			}))
			{
				Dictionary<string, string> values = RunHttp(port, "http_username=u", "http_password=p");
				// Expected order: first host without credentials, first host with them, other host
				// without.
				Assert.Equal(new[] { port + " ", port + " Basic dTpw", other + " " }, authorizations);
				Assert.Equal("401", values["HTTP_STATUSCODE"]);
			}
		}

		[Fact]
		public void HttpsSendsCredentialsOnlyToTheFirstHost()
		{
			List<string> authorizations = new List<string>();
			Func<string, string> challenge = request =>
			{
				// Only whether the credentials came is recorded.
				authorizations.Add(request.Contains("Authorization: Basic dTpw") ? "yes" : "no");
				return "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"r\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
			};
			TcpListener other = ServeHttps(challenge);
			// An authorized request takes the redirect branch and is not recorded, so both entries
			// come from challenges: the first host's and the other host's.
			TcpListener listener = ServeHttps(request => request.Contains("Authorization") ? "HTTP/1.1 302 Found\r\nLocation: https://127.0.0.1:"
				+ PortOf(other) + "/b\r\nContent-Length: 0\r\nConnection: close\r\n\r\n" : challenge(request));
			Dictionary<string, string> values = Run(new Https(), "target_uri=127.0.0.1", "port=" + PortOf(listener), "timeout_val=5",
				"normal_responsecode=200", "warning_responsecode=404", "http_username=u", "http_password=p");
			listener.Stop();
			other.Stop();
			Assert.Equal(new[] { "no", "no" }, authorizations);
			Assert.Equal("401", values["HTTPS_STATUSCODE"]);
		}

		// A relative Location stays on the port; a server that keeps redirecting (until its 61st
		// answer) is followed 50 times and its last redirect classified.
		[Fact]
		public void HttpFollowsRelativeLocationUpToTheLimit()
		{
			string port = FreePort();
			int count = 0;
			using (ServeHttp(port, context =>
			{
				// After 60 redirects the handler sets nothing, so the 61st answer would be 200.
				if (++count <= 60)
				{
					context.Response.StatusCode = 302;
					context.Response.RedirectLocation = "/a";
				}
			}))
			{
				Dictionary<string, string> values = RunHttp(port);
				Assert.Equal("302", values["HTTP_STATUSCODE"]);
				// 51 is the first request plus 50 follows.
				Assert.Equal(51, count);
			}
		}

		[Fact]
		public void FullUrlCheckEndsOnDotlessHostOrUnlistedPathCharacter()
		{
			// Each check runs on its own task with a ten-second wait, so one that does not return
			// fails the test instead of hanging it.
			Task<bool> dotless = Task.Run(() => TCPHelper.isFullUrl("http://intranetservername"));
			Task<bool> tilde = Task.Run(() => TCPHelper.isFullUrl("http://www.example.com/documents/annual_report~"));
			Assert.True(Task.WaitAll(new Task[] { dotless, tilde }, 10000));
			Assert.False(dotless.Result);
			Assert.False(tilde.Result);
			// An address with a port and a path counts as a full URL.
			Assert.True(TCPHelper.isFullUrl("http://255.255.255.255:81/login.asp"));
		}
	}
}
