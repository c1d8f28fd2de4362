/*
 * Part of the stand-in for WebView2's Core assembly, which hands the browser's work to Debian's
 * Chromium: one connection to Chromium's DevTools protocol over a WebSocket. Commands are queued
 * to a sender thread and answered by id; events are handed to Event on the receiver thread.
 */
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
    /// <summary>
    /// Reassembles WebSocket frames into one JSON message each before dispatch; a reply completes
    /// the Call task with its id, failing it with the protocol's error message, and a reply to no
    /// pending id is dropped. Once the receive loop ends on a close frame or any error, every
    /// pending and later Call fails, the send queue is completed and Closed is raised.
    /// </summary>
    internal sealed class DevTools
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        int next;
        bool closed;

        /// <summary>method, params and sessionId of each event.</summary>
        internal event Action<string, Dictionary<string, object>, string> Event;
        internal event Action Closed;

        internal async Task Connect(Uri address)
        {
            await socket.ConnectAsync(address, CancellationToken.None).ConfigureAwait(false);
            new Thread(Send) { IsBackground = true }.Start();
            new Thread(Receive) { IsBackground = true }.Start();
        }

        internal Task<Dictionary<string, object>> Call(string method, object parameters = null, string session = null)
        {
            TaskCompletionSource<Dictionary<string, object>> reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dictionary<string, object> message = new Dictionary<string, object> { { "method", method }, { "params", parameters ?? new object() } };
            if (session != null) message["sessionId"] = session;
            lock (pending)
            {
                if (closed) { reply.SetException(new InvalidOperationException("The browser has closed.")); return reply.Task; }
                message["id"] = ++next; pending[next] = reply;
            }
            outgoing.Add(Encoding.UTF8.GetBytes(json.Serialize(message)));
            return reply.Task;
        }

        void Send()
        {
            try
            {
                foreach (byte[] message in outgoing.GetConsumingEnumerable())
                    socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception) { }
        }

        void Receive()
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    using (MemoryStream message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                            if (result.MessageType == WebSocketMessageType.Close) throw new IOException();
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        Dispatch(json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray())));
                    }
                }
            }
            catch (Exception) { }
            lock (pending)
            {
                closed = true;
                foreach (TaskCompletionSource<Dictionary<string, object>> reply in pending.Values) reply.TrySetException(new InvalidOperationException("The browser has closed."));
                pending.Clear();
            }
            outgoing.CompleteAdding();
            if (Closed != null) Closed();
        }

        void Dispatch(Dictionary<string, object> message)
        {
            object value;
            if (message.TryGetValue("id", out value))
            {
                TaskCompletionSource<Dictionary<string, object>> reply;
                lock (pending) { if (!pending.TryGetValue((int)value, out reply)) return; pending.Remove((int)value); }
                if (message.TryGetValue("error", out value)) reply.SetException(new InvalidOperationException((string)((Dictionary<string, object>)value)["message"]));
                else reply.SetResult(message["result"] as Dictionary<string, object>);
                return;
            }
            object parameters, session;
            message.TryGetValue("sessionId", out session);
            message.TryGetValue("params", out parameters);
            if (Event != null) Event((string)message["method"], parameters as Dictionary<string, object> ?? new Dictionary<string, object>(), session as string);
        }

        internal void Close() { try { socket.Abort(); } catch (Exception) { } }
    }
}
