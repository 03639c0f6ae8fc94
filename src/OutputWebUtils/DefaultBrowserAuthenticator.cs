/*
 * Runs a browser sign-in through a one-shot HTTP listener on the loopback address, port 8080.
 * SignInAsync opens the request URL in the default browser and starts a background thread that
 * binds the port and accepts one connection. The accept, receive and send callbacks read the first
 * request line, keep its target as AuthParams, send the success or error page, and set the
 * finished event. The listener thread waits for that event, a cancel or ten minutes. On a cancel
 * it closes the socket and waits for the accept callback before exiting.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace OutputWebUtils
{
    // A local HTTP server is started to listen for the provider to call back after authentication has completed.
    internal sealed class DefaultBrowserAuthenticator : IDisposable
    {
        /// <summary>
        /// Carries the listening socket, the accepted connection and a 1024-byte buffer through the
        /// callbacks; only one receive is made, so the request line must arrive in those bytes.
        /// </summary>
        internal sealed class SocketBundle
        {
            public const int ReceiveBufferSize = 1024;

            public Socket Listener { get; set; }
            public Socket Worker { get; set; }
            public byte[] ReceiveBuffer { get; } = new byte[ReceiveBufferSize];
        }

        private const int DefaultPort = 8080;

        /// <summary>
        /// Set at the end of every accept callback, including the early return on cancel; the
        /// listener thread waits on it after closing the socket.
        /// </summary>
        private readonly AutoResetEvent _acceptCallbackCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set once a response is sent or a socket error ends the exchange; wakes the listener
        /// thread.
        /// </summary>
        private readonly AutoResetEvent _signInFinishedEvent = new AutoResetEvent(false);
        private readonly IPEndPoint _ipEndPoint = new IPEndPoint(IPAddress.Loopback, DefaultPort);
        private readonly string _authSuccessMarker;
        private readonly string _authenticatedHtml;
        private readonly string _errorHtml;

        private Thread _authorizeThread;
        private CancellationTokenSource _cancelToken;

        public string AuthParams { get; private set; }

        /// <summary>
        /// True only when the received target holds the success marker and the sign-in was neither
        /// cancelled nor timed out.
        /// </summary>
        public bool SignInSuccess => (AuthParams.Contains(_authSuccessMarker) && _cancelToken?.IsCancellationRequested != true);


        public DefaultBrowserAuthenticator(string authSuccessMarker, string authenticatedHtml, string errorHtml)
        {
            _authSuccessMarker = authSuccessMarker;
            _authenticatedHtml = authenticatedHtml;
            _errorHtml = errorHtml;
        }

        public string GetRedirectUrl()
        {
            return $"http://{_ipEndPoint.Address}:{_ipEndPoint.Port}/";
        }

        public Thread SignInAsync(Uri requestUrl)
        {
            AuthParams = string.Empty;
            // Ends any earlier sign-in first; its thread is joined, so its socket is closed before
            // this one binds the same port.
            CancelSignIn();
            // Signals left by an earlier sign-in must not end this one.
            _acceptCallbackCompleteEvent.Reset();
            _signInFinishedEvent.Reset();

            // The old token is disposed only after that join, when no thread still reads it.
            _cancelToken?.Dispose();
            _cancelToken = new CancellationTokenSource();

            OpenNewBrowserWindow(requestUrl);

            _authorizeThread = new Thread(StartListening)
            {
                IsBackground = true
            };
            _authorizeThread.Start();

            // Returned so callers can join it to wait for the outcome.
            return _authorizeThread;
        }

        public void CancelSignIn()
        {
            _cancelToken?.Cancel();
            _authorizeThread?.Join();
        }

        private void StartListening()
        {
            Socket listener = null;
            try
            {
                listener = new Socket(_ipEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.IP);
                listener.Bind(_ipEndPoint);
                // Backlog of 100 pending connections, though only the first accepted one is
                // served.
                listener.Listen(100);

                var bundle = new SocketBundle
                {
                    Listener = listener
                };

                listener.BeginAccept(AsyncAcceptCallback, bundle);

                // Index 0 means the exchange finished and 1 means a cancel; after ten minutes with
                // neither, the sign-in is cancelled.
                var signal = WaitHandle.WaitAny(new WaitHandle[]
                {
                    _signInFinishedEvent,
                    _cancelToken.Token.WaitHandle},
                    TimeSpan.FromMinutes(10));
                if (signal == WaitHandle.WaitTimeout)
                {
                    _cancelToken.Cancel();
                }

                if (_cancelToken.IsCancellationRequested)
                {
                    // Closing the socket makes the pending accept complete; waiting for its
                    // callback keeps it from running after this thread ends.
                    CloseSocket(listener);
                    _acceptCallbackCompleteEvent.WaitOne();
                }
            }
            catch (SocketException)
            {
                // socket has been closed, or the port is taken and the listener is closed here
                listener?.Close();
            }
            catch (ObjectDisposedException)
            {
                // socket has been closed
            }
            catch (SecurityException)
            {
                // socket has been closed
            }
        }

        private void AsyncAcceptCallback(IAsyncResult ar)
        {
            var bundle = (SocketBundle)ar.AsyncState;
            Socket listener = bundle.Listener;

            try
            {
                // When user cancels out of browser window, the cancel token gets called
                if (_cancelToken.IsCancellationRequested)
                {
                    // Nothing is accepted after a cancel; the finally block still sets the event
                    // that the listener thread waits on.
                    return;
                }

                // EndAccept gives the browser's connection, and one receive is started on it.
                bundle.Worker = listener.EndAccept(ar);
                bundle.Worker.BeginReceive(bundle.ReceiveBuffer, 0, SocketBundle.ReceiveBufferSize, SocketFlags.None, AsyncReceiveCallback, bundle);

                // Closed after the first connection, so no further one is accepted.
                listener.Close();
            }
            catch (SocketException)
            {
                // socket has been closed
                _signInFinishedEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // socket has been closed
                _signInFinishedEvent.Set();
            }
            finally
            {
                _acceptCallbackCompleteEvent.Set();
            }
        }

        private void AsyncReceiveCallback(IAsyncResult ar)
        {
            var bundle = (SocketBundle)ar.AsyncState;
            Socket worker = bundle.Worker;

            try
            {
                int read = worker.EndReceive(ar);

                // Only the bytes actually received are decoded.
                var requestText = Encoding.UTF8.GetString(bundle.ReceiveBuffer, 0, read);

                AuthParams = GetRequestTarget(requestText);

                // The page depends on the target just stored; both pages go out with status 200.
                if (SignInSuccess)
                {
                    SendHtmlToBrowser(_authenticatedHtml, ref worker, bundle);
                }
                else
                { 
                    SendHtmlToBrowser(_errorHtml, ref worker, bundle);
                }
            }
            catch (SocketException)
            {
                // socket has been closed
                _signInFinishedEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // socket has been closed
                _signInFinishedEvent.Set();
            }
        }

        private static string GetRequestTarget(string buffer)
        {
            // Splits on the platform newline, which on Windows matches the CRLF ending HTTP lines.
            // "GET /?a=b HTTP/1.1" gives "/?a=b"; any other method gives an empty string.
            var bufferLines = buffer.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (bufferLines.Length > 0)
            {
                // The first line can be parsed to get the request type and location
                var tokens = bufferLines[0].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens[0].ToUpperInvariant() == "GET")
                {
                    return tokens[1];       //The location will be the second token "GET Location HTTP/1.1"
                }
            }
            return string.Empty;
        }

        public void OpenNewBrowserWindow(Uri requestUrl)
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true, // Fix for bug where Chrome is always the default browser. See https://github.com/dotnet/corefx/blob/cde63b5e829bba1b2f305dd6ded00d77baf046bc/src/System.Diagnostics.Process/src/System/Diagnostics/Process.cs
                FileName = requestUrl.AbsoluteUri
            });
        }

        private void SendHtmlToBrowser(string html, ref Socket worker, SocketBundle bundle)
        {
            //to prevent garbage in buffer first send 200 response header
            const string Header = "HTTP/1.1 200 Okay\r\nContent-Type: text/html; charset=UTF-8 \r\n\r\n";
            // The page is used as a format string with no arguments, so literal braces in it must
            // be doubled or Format throws.
            var fullResponse = Header + string.Format(CultureInfo.CurrentCulture, html);

            var byteData = Encoding.UTF8.GetBytes(fullResponse);
            // Sent asynchronously; AsyncSendCallback closes the connection and ends the exchange.
            worker.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, AsyncSendCallback, bundle);
        }

        private void AsyncSendCallback(IAsyncResult ar)
        {
            Socket worker = ((SocketBundle)ar.AsyncState).Worker;

            try
            {
                worker.EndSend(ar);
                CloseSocket(worker);
            }
            catch (SocketException)
            {
                // the browser closed the connection first; the worker is closed all the same
                worker.Close();
            }
            catch (ObjectDisposedException)
            {
                // could happen if socket is already closed
            }

            // Reached after a completed send and after either handled error, so the listener
            // thread wakes.
            _signInFinishedEvent.Set();
        }

        private static void CloseSocket(Socket socket)
        {
            // Shutdown applies only to a connected socket; Close runs either way.
            if (socket.Connected)
            {
                socket.Shutdown(SocketShutdown.Both);
            }

            socket.Close();
        }

        public void Dispose()
        {
            // Frees the two wait handles and the current token.
            _acceptCallbackCompleteEvent.Dispose();
            _signInFinishedEvent.Dispose();
            _cancelToken?.Dispose();
        }
    }
}
