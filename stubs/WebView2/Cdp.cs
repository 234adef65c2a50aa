// Stands in for Microsoft.Web.WebView2 (the Edge WebView2 runtime can't run here): this is the
// DevTools protocol connection to Debian's chromium - one WebSocket to the browser, the page's
// commands sent in its flattened session (sessionId in the message).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class Cdp : IDisposable
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> _waiting =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private int _lastId;
        private volatile bool _closed;

        // An event of the browser: method, params, sessionId (null for the browser's own). Raised
        // on the receiving thread, which must not wait there for an answer.
        public event Action<string, Dictionary<string, object>, string> Event;

        public static async Task<Cdp> ConnectAsync(string url)
        {
            var cdp = new Cdp();
            await cdp._ws.ConnectAsync(new Uri(url), CancellationToken.None).ConfigureAwait(false);
            var receiving = new Thread(cdp.Receive) { IsBackground = true, Name = "DevTools" };
            receiving.Start();
            return cdp;
        }

        // Sends a command; the task ends with its result, or fails with the browser's error. Sends
        // go out in the order they are made.
        public Task<Dictionary<string, object>> Send(string method, object args = null, string session = null)
        {
            var id = Interlocked.Increment(ref _lastId);
            var answer = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting[id] = answer;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", args ?? new object() } };
            if (session != null) message["sessionId"] = session;
            try
            {
                if (_closed) throw new InvalidOperationException("The browser has gone.");
                var bytes = Encoding.UTF8.GetBytes(_json.Serialize(message));
                lock (_ws) _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                TaskCompletionSource<Dictionary<string, object>> unsent;
                _waiting.TryRemove(id, out unsent);
                answer.TrySetException(ex);
            }
            return answer.Task;
        }

        public JavaScriptSerializer Json { get { return _json; } }

        private void Receive()
        {
            var buffer = new byte[1 << 16];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var message = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                    Dispatch(message);
                }
            }
            catch (Exception) { }
            _closed = true;
            foreach (var id in _waiting.Keys)
            {
                TaskCompletionSource<Dictionary<string, object>> answer;
                if (_waiting.TryRemove(id, out answer)) answer.TrySetException(new InvalidOperationException("The browser has gone."));
            }
        }

        private void Dispatch(Dictionary<string, object> message)
        {
            object id, session;
            message.TryGetValue("sessionId", out session);
            if (message.TryGetValue("id", out id))
            {
                TaskCompletionSource<Dictionary<string, object>> answer;
                if (!_waiting.TryRemove(Convert.ToInt32(id), out answer)) return;
                if (message.ContainsKey("error")) answer.TrySetException(new InvalidOperationException("DevTools: " + Text(Part(message, "error"), "message")));
                else answer.TrySetResult(Part(message, "result"));
                return;
            }
            try
            {
                var handler = Event;
                if (handler != null) handler((string)message["method"], Part(message, "params"), (string)session);
            }
            catch (Exception) { }
        }

        // An object member of a protocol object (empty when missing), and a member as text (null
        // when missing).
        public static Dictionary<string, object> Part(object from, string name)
        {
            object v;
            var map = from as Dictionary<string, object>;
            if (map != null && map.TryGetValue(name, out v) && v is Dictionary<string, object>) return (Dictionary<string, object>)v;
            return new Dictionary<string, object>();
        }

        public static string Text(Dictionary<string, object> from, string name)
        {
            object v;
            return from.TryGetValue(name, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        public void Dispose()
        {
            _closed = true;
            try { _ws.Abort(); } catch (Exception) { }
        }
    }
}
