/*
 * A web socket client over ClientWebSocket. Link checks the URL, Open connects in the background
 * and then reads text messages until the connection ends, from either side or because nothing was
 * received for SilentSeconds. Each connection raises onOpened once, onMessageReceived for each text
 * message and onClosed once. After Dispose no event is raised.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    public class CPLLCWS : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action<string> onMessageReceived;
        public Action onClosed;
        public Action<string> onError;

        /// <summary>
        /// Closes the connection when nothing was received for this long; 0 waits forever.
        /// </summary>
        public int SilentSeconds;

        /// <summary>
        /// Connects through the socket's own handler instead of the one shared by all sockets.
        /// </summary>
        public bool UseOwnClient;

        private static readonly HttpMessageInvoker sharedClient = new HttpMessageInvoker(new SocketsHttpHandler());

        private readonly object sendLock = new object();
        private Uri uri;
        private ClientWebSocket ws;
        private CancellationTokenSource cancel;
        private Task running;
        private volatile bool disposed;

        public bool Connected { get { var s = ws; return s != null && s.State == WebSocketState.Open; } }

        /// <summary>
        /// Keeps the URL for Open; false when it is not an absolute ws or wss URL.
        /// </summary>
        public bool Link(string url)
        {
            onConsole?.Invoke("CPLLCWS.Link: " + url);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "ws" && u.Scheme != "wss"))
            {
                onError?.Invoke("Invalid socket URL: " + url);
                return false;
            }
            uri = u;
            return true;
        }

        /// <summary>
        /// Starts a connection in the background unless one is already starting or running.
        /// </summary>
        public void Open()
        {
            onConsole?.Invoke("CPLLCWS.Open()");
            lock (sendLock)
            {
                if (disposed || uri == null || (running != null && !running.IsCompleted)) { return; }
                var socket = new ClientWebSocket();
                var token = (cancel = new CancellationTokenSource()).Token;
                ws = socket;
                running = Task.Run(() => run(socket, token));
            }
        }

        private async Task run(ClientWebSocket socket, CancellationToken token)
        {
            try
            {
                if (UseOwnClient) { await socket.ConnectAsync(uri, token); }
                else { await socket.ConnectAsync(uri, sharedClient, token); }
                if (disposed) { return; }
                onOpened?.Invoke();
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (socket.State == WebSocketState.Open && !disposed)
                {
                    WebSocketReceiveResult result;
                    using (var silent = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        if (SilentSeconds > 0) { silent.CancelAfter(TimeSpan.FromSeconds(SilentSeconds)); }
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), silent.Token);
                    }
                    if (result.MessageType == WebSocketMessageType.Close) { break; }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) { continue; }
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text && !disposed) { onMessageReceived?.Invoke(text); }
                }
            }
            catch (Exception e)
            {
                if (!disposed && !token.IsCancellationRequested) { onError?.Invoke(e.Message); }
            }
            finally
            {
                socket.Abort();
                socket.Dispose();
                if (!disposed) { onClosed?.Invoke(); }
            }
        }

        /// <summary>
        /// Sends one text message; false when the socket is not open or the send failed.
        /// </summary>
        public bool Send(string message)
        {
            onConsole?.Invoke("CPLLCWS.Send: " + message);
            lock (sendLock)
            {
                var socket = ws;
                if (disposed || socket == null || socket.State != WebSocketState.Open) { return false; }
                try
                {
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception e)
                {
                    onException?.Invoke(nameof(Send), e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Ends the connection: with graceful, by the closing handshake; otherwise at once.
        /// </summary>
        public void Close(bool graceful)
        {
            onConsole?.Invoke($"CPLLCWS.Close(graceful={graceful})");
            var socket = ws;
            if (socket == null) { return; }
            try
            {
                if (graceful && socket.State == WebSocketState.Open)
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                }
                else
                {
                    cancel?.Cancel();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(nameof(Close), e);
            }
        }

        public void Dispose()
        {
            disposed = true;
            Close(false);
        }
    }
}
