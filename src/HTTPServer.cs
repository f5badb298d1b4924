using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The device's LAN endpoint: an HTTP listener on ServicePort and a UDP socket on the same port
/// number. Each request goes, on a server thread, to the RequestHandler (a HTTPServerDelegate,
/// BrunoServer in the bruno scene), and its reply goes back: JSON, or the file named under
/// RAW_FILE_KEY, or the base64 bytes under RAW_DATA64_KEY, with FORCE_CONTENT_TYPE as the content
/// type when given. A UDP message's non-null reply is sent back to its sender.
/// </summary>
public class HTTPServer : UnitySingleton<HTTPServer>
{
	public const string RAW_FILE_KEY = "__rawfile";
	public const string RAW_DATA64_KEY = "__rawdata64";
	public const string FORCE_CONTENT_TYPE = "__contenttype";

	public const int DefaultServicePort = 8086;

	/// <summary>
	/// The component that answers the requests; it must implement HTTPServerDelegate.
	/// </summary>
	public MonoBehaviour RequestHandler;

	/// <summary>
	/// The HTTP port, and the UDP port the device listens and broadcasts on. Every device of a
	/// room uses the same port.
	/// </summary>
	public int ServicePort = DefaultServicePort;

	/// <summary>
	/// The address to listen on; empty listens on all of them.
	/// </summary>
	public string BindAddress = string.Empty;

	/// <summary>
	/// Where BroadcastUDP sends, comma separated; empty sends to the LAN broadcast address.
	/// </summary>
	public string BroadcastAddresses = string.Empty;

	HttpListener _listener;
	UdpClient _udp;
	Thread _httpThread;
	Thread _udpThread;
	volatile bool _running;
	bool _broadcastFailed;

	public string HostName
	{
		get { return Dns.GetHostName(); }
	}

	/// <summary>
	/// The address other devices reach this one at: the bind address when one is set, else the
	/// first IPv4 address of a working network interface.
	/// </summary>
	public string HostIPAddress
	{
		get
		{
			if (!string.IsNullOrEmpty(BindAddress))
				return BindAddress;
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
				{
					if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
						return addr.Address.ToString();
				}
			}
			return IPAddress.Loopback.ToString();
		}
	}

	HTTPServerDelegate Handler
	{
		get { return RequestHandler as HTTPServerDelegate; }
	}

	public virtual void Start()
	{
		StartServer();
	}

	public virtual void OnDestroy()
	{
		StopServer();
	}

	void StartServer()
	{
		if (_running)
			return;
		try
		{
			bool anyAddress = string.IsNullOrEmpty(BindAddress);
			_listener = new HttpListener();
			_listener.Prefixes.Add("http://" + (anyAddress ? "+" : BindAddress) + ":" + ServicePort + "/");
			_listener.Start();

			_udp = new UdpClient(new IPEndPoint(anyAddress ? IPAddress.Any : IPAddress.Parse(BindAddress), ServicePort));
			_udp.EnableBroadcast = true;
		}
		catch (Exception e)
		{
			Debug.LogError("HTTPServer could not listen on port " + ServicePort + ": " + e.Message);
			StopServer();
			return;
		}
		_running = true;
		_httpThread = new Thread(_HttpLoop) { IsBackground = true, Name = "HTTPServer" };
		_httpThread.Start();
		_udpThread = new Thread(_UdpLoop) { IsBackground = true, Name = "HTTPServer UDP" };
		_udpThread.Start();
		Debug.Log("HTTPServer listening on " + HostIPAddress + ":" + ServicePort);
	}

	void StopServer()
	{
		_running = false;
		try
		{
			if (_listener != null)
				_listener.Close();
		}
		catch (Exception) {} // already closed
		try
		{
			if (_udp != null)
				_udp.Close();
		}
		catch (Exception) {} // already closed
		_listener = null;
		_udp = null;
	}

	/// <summary>
	/// Sends the message to every device listening on ServicePort.
	/// </summary>
	public void BroadcastUDP(JObject message)
	{
		UdpClient udp = _udp;
		if (udp == null)
			return;
		byte[] data = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
		IEnumerable<string> targets = string.IsNullOrEmpty(BroadcastAddresses)
			? new[] { IPAddress.Broadcast.ToString() }
			: BroadcastAddresses.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
		foreach (string target in targets)
		{
			try
			{
				udp.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(target), ServicePort));
			}
			catch (Exception e)
			{
				if (!_broadcastFailed)
					Debug.LogWarning("HTTPServer broadcast to " + target + " failed: " + e.Message);
				_broadcastFailed = true;
			}
		}
	}

	void _HttpLoop()
	{
		HttpListener listener = _listener;
		while (_running && listener != null && listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = listener.GetContext();
			}
			catch (Exception)
			{
				break; // closed
			}
			ThreadPool.QueueUserWorkItem(_ => _HandleRequest(context));
		}
	}

	void _HandleRequest(HttpListenerContext context)
	{
		HttpListenerRequest request = context.Request;
		HttpListenerResponse response = context.Response;
		IPEndPoint remote;
		try
		{
			remote = request.RemoteEndPoint;
		}
		catch (NullReferenceException)
		{
			return; // the listener has answered it itself (a PUT without a length gets 411) and closed it
		}
		try
		{
			string path = request.Url.AbsolutePath;
			Dictionary<string, string> queryParams = ParseQuery(request.Url.Query);
			Dictionary<string, string> headers = new Dictionary<string, string>();
			foreach (string key in request.Headers.AllKeys)
				headers[key] = request.Headers[key];
			string fromHost = AddressText(remote.Address);

			JObject reply;
			HTTPServerDelegate handler = Handler;
			if (handler == null)
				reply = new JObject { { "Error", "No request handler" } };
			else if (request.HttpMethod == "GET")
				reply = handler.ProcessGETMessage(path, queryParams, headers, fromHost);
			else if (request.HttpMethod == "PUT")
				reply = handler.ProcessPUTMessage(path, queryParams, headers, request.InputStream, fromHost);
			else if (request.HttpMethod == "POST")
				reply = handler.ProcessPOSTMessage(path, queryParams, headers, request.InputStream, fromHost);
			else
				reply = new JObject { { "Error", "Invalid Request" } };
			_SendReply(response, reply);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			try
			{
				_SendJSON(response, 500, new JObject { { "Error", e.Message } });
			}
			catch (Exception) {} // the client went away
		}
		finally
		{
			try
			{
				response.Close();
			}
			catch (Exception) {} // the client went away
		}
	}

	void _SendReply(HttpListenerResponse response, JObject reply)
	{
		if (reply == null)
		{
			_SendJSON(response, 200, new JObject());
			return;
		}
		string contentType = reply[FORCE_CONTENT_TYPE] != null ? reply[FORCE_CONTENT_TYPE].Value<string>() : null;
		if (reply[RAW_FILE_KEY] != null)
		{
			string file = reply[RAW_FILE_KEY].Value<string>();
			if (string.IsNullOrEmpty(file) || !File.Exists(file))
			{
				_SendJSON(response, 404, new JObject { { "Error", "File not found" } });
				return;
			}
			using (FileStream fs = File.OpenRead(file))
			{
				response.StatusCode = 200;
				response.ContentType = contentType ?? "application/octet-stream";
				response.ContentLength64 = fs.Length;
				fs.CopyTo(response.OutputStream);
			}
			return;
		}
		if (reply[RAW_DATA64_KEY] != null)
		{
			byte[] data = Convert.FromBase64String(reply[RAW_DATA64_KEY].Value<string>());
			response.StatusCode = 200;
			response.ContentType = contentType ?? "application/octet-stream";
			response.ContentLength64 = data.Length;
			response.OutputStream.Write(data, 0, data.Length);
			return;
		}
		_SendJSON(response, 200, reply);
	}

	static void _SendJSON(HttpListenerResponse response, int status, JObject json)
	{
		byte[] data = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
		response.StatusCode = status;
		response.ContentType = "application/json";
		response.ContentLength64 = data.Length;
		response.OutputStream.Write(data, 0, data.Length);
	}

	void _UdpLoop()
	{
		UdpClient udp = _udp;
		while (_running && udp != null)
		{
			IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
			byte[] data;
			try
			{
				data = udp.Receive(ref from);
			}
			catch (SocketException e)
			{
				if (!_running || e.SocketErrorCode == SocketError.Interrupted || e.SocketErrorCode == SocketError.OperationAborted)
					break;
				continue; // e.g. an ICMP port unreachable from an earlier send
			}
			catch (ObjectDisposedException)
			{
				break;
			}
			try
			{
				JObject message = JObject.Parse(Encoding.UTF8.GetString(data));
				HTTPServerDelegate handler = Handler;
				JObject reply = handler != null ? handler.ProcessUDPMessage(message, AddressText(from.Address)) : null;
				if (reply != null)
				{
					byte[] replyData = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
					udp.Send(replyData, replyData.Length, from);
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("HTTPServer UDP message from " + from + " not handled: " + e.Message);
			}
		}
	}

	static string AddressText(IPAddress address)
	{
		return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
	}

	/// <summary>
	/// The query's parameters, decoded; a name without '=' gets an empty value, empty parts are
	/// skipped.
	/// </summary>
	static Dictionary<string, string> ParseQuery(string query)
	{
		Dictionary<string, string> ret = new Dictionary<string, string>();
		if (string.IsNullOrEmpty(query))
			return ret;
		foreach (string part in query.TrimStart('?').Split('&'))
		{
			if (part.Length == 0)
				continue;
			int eq = part.IndexOf('=');
			string key = WebUtility.UrlDecode(eq < 0 ? part : part.Substring(0, eq));
			string value = eq < 0 ? string.Empty : WebUtility.UrlDecode(part.Substring(eq + 1));
			ret[key] = value;
		}
		return ret;
	}
}
