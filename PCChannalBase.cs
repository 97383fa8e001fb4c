/*
 * Both HTTP methods funnel into Request, which rewrites the URL and captures the caller's
 * SynchronizationContext. It then does the blocking WebClient call on a pool thread and posts the
 * outcome back through that context, or gives it on the pool thread when the caller had none.
 * HttpPost keeps only successes, while HttpGet passes the error flag on. The other methods are
 * stateless helpers: Base64 over UTF-8 and a local IPv4 lookup.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// 渠道基类: 向SDK网关发请求. A request returns at once; its callback runs on the main thread once the reply
// has come. The environment variable SDK_GATEWAY (such as http://127.0.0.1:8080), when set, takes the place of
// each URL's scheme and host; path and query are kept.
public class PCChannalBase : MonoBehaviour
{
    /// <summary>
    /// A failed post never reaches the callback, so the caller hears nothing.
    /// </summary>
    public void HttpPost(Action<string> callback, string url, Dictionary<string, string> form)
    {
        NameValueCollection values = new NameValueCollection();
        foreach (KeyValuePair<string, string> pair in form)
        {
            values.Add(pair.Key, pair.Value);
        }
        // UploadValues posts the fields form-encoded; the reply bytes are decoded as UTF-8.
        Request(url, (WebClient client, string target) => Encoding.UTF8.GetString(client.UploadValues(target, values)), (bool isError, string result) =>
        {
            if (!isError)
            {
                callback(result);
            }
        });
    }

    public void HttpGet(Action<bool, string> callback, string url)
    {
        // The callback gets true and the exception message on failure, else false and the body.
        Request(url, (WebClient client, string target) => client.DownloadString(target), callback);
    }

    private void Request(string url, Func<WebClient, string, string> send, Action<bool, string> callback)
    {
        string gateway = Environment.GetEnvironmentVariable("SDK_GATEWAY");
        string target = string.IsNullOrEmpty(gateway) ? url : gateway.TrimEnd('/') + url.Substring(url.IndexOf('/', url.IndexOf("://") + 3));
        // Read on the calling thread, since the pool thread has none of its own.
        SynchronizationContext mainThread = SynchronizationContext.Current;
        ThreadPool.QueueUserWorkItem((object state) =>
        {
            bool isError = false;
            string result;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    result = send(client, target);
                }
            }
            catch (Exception e)
            {
                isError = true;
                result = e.Message;
                Debug.LogError("Http " + target + " error " + e.Message);
            }
            if (mainThread != null)
            {
                // The closure carries this request's isError and result.
                mainThread.Post((object s) => callback(isError, result), null);
            }
            else
            {
                callback(isError, result);
            }
        });
    }

    public string EncodeString(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    public string DecodeString(string text)
    {
        // Throws FormatException on text that is not Base64.
        return Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }

    public string GetLocalIP()
    {
        // Returns the first IPv4 address DNS gives for this host, or loopback when there is none.
        foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return address.ToString();
            }
        }
        return "127.0.0.1";
    }
}
