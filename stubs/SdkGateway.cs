// Stand-in for the SDK gateway, the game's server: a plain HTTP server on 127.0.0.1 that answers the paths the
// game asks for and keeps each request it received (path and fields) for a reader. Point SDK_GATEWAY at url.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using MiniJSON;

public class SdkGateway
{
	public class Request
	{
		public string path;
		public NameValueCollection fields;
	}

	// The words that the chat check blocks.
	public static readonly string[] badWords = { "badword" };
	public readonly string url;
	private readonly HttpListener mListener = new HttpListener();
	private readonly List<Request> mReceived = new List<Request>();
	private readonly List<string> mUsers = new List<string>();

	public SdkGateway()
	{
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		mListener.Prefixes.Add(url + "/");
		mListener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public int count
	{
		get { lock (mReceived) return mReceived.Count; }
	}

	// The newest request whose path ends with the given name; null when none came.
	public Request Last(string name)
	{
		lock (mReceived) return mReceived.FindLast(r => r.path.EndsWith(name));
	}

	private void Serve()
	{
		while (true)
		{
			HttpListenerContext context = mListener.GetContext();
			Request request = new Request { path = context.Request.Url.AbsolutePath, fields = HttpUtility.ParseQueryString(context.Request.Url.Query) };
			using (StreamReader reader = new StreamReader(context.Request.InputStream))
			{
				request.fields.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
			}
			string answer = Answer(request);
			Console.WriteLine("gateway " + request.path + " " + request.fields + " -> " + answer);
			lock (mReceived) mReceived.Add(request);
			byte[] body = Encoding.UTF8.GetBytes(answer);
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}

	private string Answer(Request request)
	{
		NameValueCollection fields = request.fields;
		Dictionary<string, object> reply = new Dictionary<string, object> { { "errno", 0 }, { "errmsg", "" } };
		switch (request.path.Substring(request.path.LastIndexOf('/') + 1))
		{
		case "a52200":
			// Sign-in: the user is the uid, or the cloud token; each new user gets the next sdkUserId.
			Dictionary<string, object> login = (Dictionary<string, object>)Json.Deserialize(Decode(fields["data"]));
			string user = (login.ContainsKey("uid") ? login["uid"] : login["token"]).ToString();
			reply = new Dictionary<string, object> { { "sdkUserId", "" }, { "client", "pc" }, { "version", "3" } };
			lock (mUsers)
			{
				if (!mUsers.Contains(user))
				{
					mUsers.Add(user);
					reply["is_new"] = 1;
				}
				reply["sdkUserId"] = (100000 + mUsers.IndexOf(user)).ToString();
			}
			return Encode(Json.Serialize(reply));
		case "getSign":
			reply["result"] = string.IsNullOrEmpty(fields["uid"]) ? 0 : 1;
			break;
		case "reg_server":
			reply["sid"] = "1001";
			reply["sid2"] = "1000";
			break;
		case "realchat":
			string content = fields["content"];
			if (string.IsNullOrEmpty(content))
			{
				reply["errno"] = 1;
				reply["errmsg"] = "empty content";
				break;
			}
			bool bad = Array.Exists(badWords, word => content.Contains(word));
			reply["data"] = new Dictionary<string, object> { { "suggestion", bad ? "block" : "pass" }, { "label", bad ? "abuse" : "normal" } };
			break;
		}
		return Json.Serialize(reply);
	}

	private static string Encode(string text)
	{
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
	}

	private static string Decode(string text)
	{
		return Encoding.UTF8.GetString(Convert.FromBase64String(text));
	}
}
