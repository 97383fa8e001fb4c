/*
 * Downloads one file at a time over a raw TCP socket by sending a minimal HTTP/1.1 GET and
 * buffering the response body in memory. CSubPackageRequest builds the request from a URL and
 * exposes an enumerator that yields until the socket stops loading, then runs a callback.
 * CSubPackageSocket runs a background thread that, every 5 ms, connects when needed, sends the
 * pending request once, drains readable bytes into a CSubPackagePackage, strips the header and
 * marks completion when the body reaches Content-Length. The caller and the thread share that
 * package under a lock on it. Errors and cancellation clear the request header and set
 * responseError, which ends loading.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Net;

namespace CSubpackageRequest
{
	public class CSubPackageRequest
	{
		public CSubPackageRequest(string server, int port)
		{
			mSocket = new CSubPackageSocket(server, port);
			mSocket.StartRecvThread();
			// Dispose here only resets the loading flag and URL; the socket and its thread stay
			// alive until Release.
			Dispose();
		}
		public void Dispose()
		{
			mIsLoading = false;
			mUrl = ""; 
		}
		public void Release()
		{
			if (mSocket != null)
			{
				mSocket.Release();
				mSocket = null;
			}
		}
		public void Pause()
		{
			mSocket.CancelDownload();
		}
		public IEnumerator RequestDownload(string url, System.Action<object> callback, object param)
		{
			mIsLoading = true;
			mUrl= url;
			if (mSocket.RequestDownload(GetRequest(mUrl, mUrl.Split('/')[2])) == true)
			{
				while(mSocket.isLoading == true)
				{
					yield return 1;
				}
			}

			// This is reached also when the socket refused the request, so the callback runs on
			// success, error or refusal alike, and callers must check error or isDone.
			yield return 5;
			mIsLoading = false;
			if (callback != null)
			{
				callback(param);
			}
		}
		
		private string GetRequest(string url, string host)
		{
			StringBuilder stringBuilder = new StringBuilder();
			// Skip(3) drops the scheme, the empty segment and the host; the remaining segments,
			// query text included, are rejoined as the path.
			stringBuilder.Append ("GET /" + string.Join("/", url.Split('/').Skip(3).ToArray()) + " HTTP/1.1");
			stringBuilder.Append ("\r\n");
			stringBuilder.Append ("Host: " + host);
			stringBuilder.Append ("\r\n");
			stringBuilder.Append ("\r\n");
			return stringBuilder.ToString ();
		}

		public byte[] bytes { get { return mSocket.bytes; } }
		public int fileLength { get { return mSocket.fileLength; } }
		public int fileOffset { get { return mSocket.fileOffset; } }
		public bool isDone { get { return mSocket.isDone; } }
		public bool isLoading { get { return mIsLoading; } }
		/// <summary>
		/// After Release the socket is gone, so this reports an empty string rather than the last
		/// error.
		/// </summary>
		public string error { get { if (mSocket != null) { return mSocket.error; } return string.Empty; } }
		public string url { get { return mUrl; } }
		private CSubPackageSocket mSocket;
		private bool mIsLoading;
		private string mUrl;
	}
	/****************** 소켓 패키지 ******************/
	public class CSubPackagePackage
	{
		public CSubPackagePackage(string header)
		{
			// The file buffer is fixed at 50 MiB, and SocketReceive rejects a Content-Length
			// larger than it.
			recvBuffer = new byte[RECV_BUFF_SIZE];
			fileBuffer = new byte[RECV_FILE_SIZE];
			SetHeader(header);
		}
		public void Dispose()
		{
			recvBuffer = null;
			fileBuffer = null;
		}
		public void SetHeader(string header)
		{
			recvFileLength = 0;
			recvFileOffset = 0;
			requestHeader = header;
			requestIsSend = false;
			responseHeader = "";
			responseError = "";
			responseIsDone = false;
		}
		/// <summary>
		/// A package that was never given a request also reads as loading, since it is neither done
		/// nor in error.
		/// </summary>
		public bool isLoading
		{
			get
			{
				if(responseIsDone == true || string.IsNullOrEmpty(responseError) == false)
				{
					return false;
				}
				return true;
			}
		}

		public byte[] recvBuffer;
		public byte[] fileBuffer;
		/// <summary>
		/// Zero means the response header has not been parsed yet or gave no positive
		/// Content-Length.
		/// </summary>
		public int recvFileLength;
		/// <summary>
		/// Before the header is parsed this counts all received bytes; afterwards it counts body
		/// bytes only.
		/// </summary>
		public int recvFileOffset;
		public string requestHeader;
		public bool requestIsSend;
		public string responseHeader;
		public string responseError;
		public bool responseIsDone;
		private const int RECV_BUFF_SIZE = 1024 * 1024;
		private const int RECV_FILE_SIZE = 1024 * 1024 * 50;
	}
	public class CSubPackageSocket
	{
		public CSubPackageSocket(string server, int port)
		{
			mServer = server;
			mPort = port;
			mThread = null;
			mSocket = null;
			mPackage = new CSubPackagePackage("");
			mThreadFlag = false;
			mLastTimeRecv = 0;
		}
		public void Release()
		{
			// The flag is cleared before the abort so a thread that survives the abort still
			// leaves its loop.
			mThreadFlag = false;
			if (mThread != null)
			{
				mThread.Abort (); 
			}
			mThread = null;
			if (mSocket != null)
			{
				DisconnectSocket();
			}
			mSocket = null;
			if (mPackage != null)
			{
				mPackage.Dispose();
			}
			mPackage = null;
		}
		public void StartRecvThread()
		{
			mThreadFlag = true;
			mThread = new Thread(ThreadRunner);
			mThread.Start ();
		}
		/// <summary>
		/// This only stores the request; the background thread does the connect and send.
		/// </summary>
		public bool RequestDownload(string request)
		{
			lock(mPackage)
			{
				// Only one download at a time: a second request while one is sent and unfinished
				// is logged and refused, and the download in flight goes on.
				if (mPackage.requestIsSend == true && mPackage.responseIsDone == false)
				{
					UnityEngine.Debug.LogError("CSubPackageSocket Error Duplicate RequestDownload !\n" + mPackage.requestHeader);
					return false;
				}
				mPackage.SetHeader(request);
				return true;
			}
		}
		public void CancelDownload()
		{
			if (mPackage != null)
			{
				lock(mPackage)
				{
					// An empty header stops the thread from sending or reading until a new request
					// is set; the error ends the load.
					mPackage.SetHeader(""); mPackage.responseError = "CSubPackageSocket Cancel Download";
				}
			}
			// The field is read once into a local because DisconnectSocket sets it to null and the
			// thread may replace it.
			Socket socket = mSocket;
			if (socket != null)
			{
				lock(socket)
				{
					DisconnectSocket();
				}
			}
		}
		private void ThreadRunner()
		{
			while(mThreadFlag == true)
			{
				Thread.Sleep(5);
				try
				{
					lock (mPackage)
					{
						//send request
						if (string.IsNullOrEmpty(mPackage.requestHeader) == true || mPackage.responseIsDone == true)
						{
							continue;
						}
						if (mSocket == null)
						{
							// The connection is opened lazily, and again after any disconnect;
							// ConnectSocket returns null when no address connects.
							mSocket = ConnectSocket(mServer, mPort);
						}
						if (mSocket != null)
						{
							lock (mSocket)
							{
								if (mPackage.requestIsSend == false)
								{
									if (SocketSend(mPackage.requestHeader) == true)
									{
										mPackage.requestIsSend = true;
										// Sending starts the 3000 ms timeout clock, which each
										// received chunk then restarts.
										mLastTimeRecv = CSubPackageUtil.getMs();
									}
								}
							}
						}
						//receive response
						if (mSocket != null)
						{
							lock (mSocket)
							{
								// A socket that polls readable but has no bytes available is the
								// usual sign that the peer closed it; an error follows only once
								// 3000 ms have passed since the last data.
								if (mSocket.Poll(1, SelectMode.SelectRead) == true)
								{
									if (mSocket.Available > 0)
									{
										while(mSocket.Available > 0)
										{
											mLastTimeRecv = CSubPackageUtil.getMs();
											SocketReceive(ref mPackage);
										}
									}
									else
									{
										if (CSubPackageUtil.getMs() - mLastTimeRecv > 3000)
										{
											OnError("CSubPackageSocket Error TimeOut by can read!");
										}
									}
								}
								else
								{
									// For example, a request sent at 0 ms with no reply fails on
									// the first pass after 3000 ms.
									if (CSubPackageUtil.getMs() - mLastTimeRecv > 3000)
									{
										OnError("CSubPackageSocket Error TimeOut by can not read!");
									}
								}
							}
						}
					}
				}
				catch(SocketException e)
				{
					OnError("CSubPackageSocket Error : " + e.ErrorCode + " : " + e);
				}
				catch(Exception e)
				{
					OnError("CSubPackageSocket Error : " + e);
				}
			}
		}
		private bool SocketSend(string request)
		{
			try
			{
				byte[] sendBytes = Encoding.ASCII.GetBytes(request);
				int sendLength = mSocket.Send(sendBytes, sendBytes.Length, SocketFlags.None);
				if (sendLength == sendBytes.Length)
				{
					return true;
				}
				OnError("CSubPackageSocket Error Send Request : " + sendLength + "/" + sendBytes.Length);
			}
			catch (Exception e)
			{
				OnError("CSubPackageSocket Error Send Request : " + e);
			}
			return false;
		}
		private int SocketReceive(ref CSubPackagePackage package)
		{
			int space = package.fileBuffer.Length - package.recvFileOffset;
			if (space <= 0)
			{
				throw new InvalidDataException("CSubPackageSocket Error Receive Buffer Full : " + package.recvFileOffset + "/" + package.fileBuffer.Length);
			}
			// Each read takes at most 1 MiB and never more than the file buffer has left.
			int receiveLength = mSocket.Receive(package.recvBuffer, Math.Min(package.recvBuffer.Length, space), SocketFlags.None);
			for(int i = 0; i < receiveLength; ++i)
			{
				package.fileBuffer[package.recvFileOffset++] = package.recvBuffer[i];
			}
			// Until a Content-Length is found, the header is searched again from the start of the
			// buffer on every read.
			if(package.recvFileLength == 0)
			{
				string parseString = ParseHeader(package.fileBuffer, package.recvFileOffset);
				if(string.IsNullOrEmpty(parseString) == false)
				{
					package.responseHeader = parseString;
					string[] splits = parseString.Split('\n');
					for (int i = 0; i < splits.Length; ++i)
					{
						string split = splits[i];
						if (split.Contains("Content-Length: ") == true)
						{
							int contentLength;
							// The line keeps its trailing '\r', which int.TryParse accepts as
							// trailing white space; the match on "Content-Length: " is case
							// sensitive.
							if (int.TryParse(split.Replace("Content-Length: ", ""), out contentLength) == false
								|| contentLength < 0 || contentLength > package.fileBuffer.Length)
							{
								throw new InvalidDataException("CSubPackageSocket Error Content-Length : " + split.Trim());
							}
							package.recvFileLength = contentLength;
							break;
						}
					}
					// Each header byte became one character, so the string length is the header
					// byte count. With a 120-byte header and 1000 bytes received, the 880 body
					// bytes move to the front and the offset becomes 880.
					for(int i = parseString.Length; i < package.recvFileOffset; ++i)
					{
						package.fileBuffer[i - parseString.Length] = package.fileBuffer[i];
					}
					package.recvFileOffset -= parseString.Length;
				}
			}
			// Completion needs a positive Content-Length; a response with none or with zero is
			// never marked done here.
			if(package.recvFileLength > 0 && package.recvFileLength == package.recvFileOffset)
			{
				package.responseIsDone = true;
			}
			return receiveLength;
		}
		/// <summary>
		/// Returns the text up to and including the second newline in a row, with '\r' ignored, so
		/// "\r\n\r\n" ends it; returns empty if that end is not within length bytes.
		/// </summary>
		private string ParseHeader(byte[] headerBytes, int length)
		{
			string parseString = string.Empty;
			int i = 0;
			int headerEndCount = 0;
			bool headerIsEnd = false;
			do
			{
				// Each byte maps to one character, so non-ASCII header bytes are not decoded as
				// UTF-8.
				char c = Convert.ToChar(headerBytes[i++]);
				switch(c)
				{
				case '\n':
					headerEndCount++;
					if(headerEndCount == 2)
					{
						headerIsEnd = true;
					}
					break;
				case '\r':
					break;
				default: 
					headerEndCount = 0;
					break;
				}
				parseString += c;
			} while(headerIsEnd == false && i < length);
			if(headerIsEnd == false)
			{
				parseString = string.Empty;
			}
			return parseString;
		}
		private void OnError(string error)
		{
			// Clearing the header makes the thread idle, and the socket is dropped so the next
			// request reconnects.
			mPackage.SetHeader(""); mPackage.responseError = error;
			DisconnectSocket();
		}
		private Socket ConnectSocket(string server, int port)
		{
			// Addresses are tried in the order DNS returns them; an empty list gives null.
			IPHostEntry hostEntry = Dns.GetHostEntry(server);
			foreach (IPAddress address in hostEntry.AddressList)
			{
				IPEndPoint ipe = new IPEndPoint(address, port);
				Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				// Connect throws on failure, which ThreadRunner turns into an error, so later
				// addresses are not tried; the socket is closed first.
				try
				{
					tempSocket.Connect(ipe);
				}
				catch
				{
					tempSocket.Close();
					throw;
				}
				if (tempSocket.Connected)
				{
					return tempSocket;
				}
			}
			return null;
		}
		private void DisconnectSocket()
		{
			if (mSocket != null)
			{
				if (mSocket.Connected)
				{
					// Shutdown and Disconnect errors are ignored, and the socket is still closed.
					try
					{
						mSocket.Shutdown(SocketShutdown.Both);
						mSocket.Disconnect(true);
					}
					catch
					{
					}
					finally
					{
						mSocket.Close();
					}
				}
				else
				{
					mSocket.Close();
				}
			}
			mSocket = null;
		}
		public byte[] bytes { get { return mPackage.fileBuffer; } }
		public int fileLength { get { return mPackage.recvFileLength; } }
		public int fileOffset { get { return mPackage.recvFileOffset; } }
		public bool isDone { get { return mPackage.responseIsDone; } }
		public string error { get { return mPackage.responseError; } }
		public bool isLoading { get { return mPackage.isLoading; } }
		private string mServer;
		private int mPort;
		private Thread mThread;
		private Socket mSocket;
		private CSubPackagePackage mPackage;
		private bool mThreadFlag;
		private long mLastTimeRecv;
	}

	class CSubPackageUtil
	{
		static DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
		/// <summary>
		/// Returns milliseconds since the Unix epoch in UTC, used only for the receive timeout.
		/// </summary>
		public static long getMs()
		{
			return Convert.ToInt64((DateTime.UtcNow - baseTime).TotalMilliseconds);
		}
	}

}
