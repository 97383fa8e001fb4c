/*
 * Runs CSubPackageRequest downloads against a one-shot loopback TCP server that sends scripted
 * replies. Each test then checks the request's result fields and the callback parameter. Both are
 * driven by stepping the RequestDownload coroutine by hand. The cases cover a split header, a
 * second request while one is in flight, three failure modes and a pause mid-body.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CSubpackageRequest;
using Xunit;

public class SubpackageTests
{
	// A server on 127.0.0.1 for one connection: it reads the request, signals, then answers as told.
	static int Serve(ManualResetEvent asked, params string[] sends)
	{
		// Port 0 lets the system choose a free port, which Serve returns once the listener has
		// started.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		new Thread(() =>
		{
			using (Socket client = listener.AcceptSocket())
			{
				client.Receive(new byte[4096]);
				asked.Set();
				foreach (string send in sends)
				{
					client.Send(Encoding.ASCII.GetBytes(send));
					// The pause makes each scripted chunk arrive as a separate read on the client.
					Thread.Sleep(100);
				}
				// Holding the socket open after the last chunk means a client still expecting
				// bytes must give up by itself.
				Thread.Sleep(4000);
			}
			listener.Stop();
		}) { IsBackground = true }.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	/// <summary>
	/// Set by the download callback; Request clears it so each test sees only its own callback.
	/// </summary>
	static object got;

	static IEnumerator Request(CSubPackageRequest request, int port)
	{
		got = null;
		return request.RequestDownload("http://127.0.0.1:" + port + "/pkg/a.bin", (object param) => got = param, "param");
	}

	// Steps the coroutine once a frame, as the engine does, until it ends or until() holds; ten seconds at most.
	static void Step(IEnumerator load, Func<bool> until = null)
	{
		// until is checked before MoveNext, so a true until leaves the coroutine unadvanced.
		for (int i = 0; i < 2000 && (until == null || !until()) && load.MoveNext(); ++i) Thread.Sleep(5);
	}

	[Fact]
	public void DownloadsABodyWhoseHeaderArrivesSplit()
	{
		// The header uses bare newlines, and its ending blank line arrives only at the start of
		// the second chunk.
		int port = Serve(new ManualResetEvent(false), "HTTP/1.1 200 OK\nContent-Length: 5\n", "\nhello");
		CSubPackageRequest request = new CSubPackageRequest("127.0.0.1", port);
		Step(Request(request, port));
		Assert.Equal("param", got);
		Assert.True(request.isDone);
		Assert.Equal(5, request.fileLength);
		Assert.Equal("hello", Encoding.ASCII.GetString(request.bytes, 0, request.fileLength));
		request.Release();
	}

	[Fact]
	public void RefusesASecondDownloadInFlight()
	{
		ManualResetEvent asked = new ManualResetEvent(false);
		int port = Serve(asked, "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhel", "lo");
		CSubPackageRequest request = new CSubPackageRequest("127.0.0.1", port);
		IEnumerator first = Request(request, port);
		// Stops stepping once the server has read the first request, leaving that download open.
		Step(first, () => asked.WaitOne(0));
		// The second request still invokes the callback but does not complete.
		Step(Request(request, port));
		Assert.Equal("param", got);
		Assert.False(request.isDone);
		// The refused request leaves the download in flight to end as it would.
		got = null;
		Step(first);
		Assert.Equal("param", got);
		Assert.Equal("hello", Encoding.ASCII.GetString(request.bytes, 0, request.fileLength));
		request.Release();
	}

	[Fact]
	public void EndsWithAnErrorAndStillCallsBack()
	{
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		// The cases are a declared length of 60000000, a port with no listener, and a server that
		// reads the request but never answers.
		int[] ports =
		{
			Serve(new ManualResetEvent(false), "HTTP/1.1 200 OK\r\nContent-Length: 60000000\r\n\r\n"),
			((IPEndPoint)closed.LocalEndpoint).Port,
			Serve(new ManualResetEvent(false)),
		};
		// Stopped only after its port is read, so connecting to that port finds nothing listening.
		closed.Stop();
		string[] errors = { "Content-Length", "Error", "TimeOut" };
		for (int i = 0; i < ports.Length; ++i)
		{
			CSubPackageRequest request = new CSubPackageRequest("127.0.0.1", ports[i]);
			Step(Request(request, ports[i]));
			Assert.Equal("param", got);
			Assert.False(request.isDone);
			Assert.Contains(errors[i], request.error);
			request.Release();
		}
	}

	[Fact]
	public void PauseEndsTheDownloadInFlight()
	{
		ManualResetEvent asked = new ManualResetEvent(false);
		// Only 3 of the 10 declared body bytes are sent, so the download cannot finish until Pause
		// ends it.
		int port = Serve(asked, "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nhel");
		CSubPackageRequest request = new CSubPackageRequest("127.0.0.1", port);
		IEnumerator load = Request(request, port);
		Step(load, () => asked.WaitOne(0));
		request.Pause();
		Step(load);
		Assert.Equal("param", got);
		Assert.False(request.isDone);
		request.Release();
	}
}
