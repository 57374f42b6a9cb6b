using System;

namespace Bellanor
{
    public class WebSocket
    {
        private WebSocketSharp.WebSocket _webSocket;
        private string _name;

        #region Events

        public event EventHandler<WebSocketSharp.CloseEventArgs> onClose;
        public event EventHandler<WebSocketSharp.ErrorEventArgs> onError;
        public event EventHandler<WebSocketSharp.MessageEventArgs> onMessage;
        public event EventHandler onOpen;

        #endregion

        public WebSocket(string url, string name)
        {
            _name = name;

            // Create the WebSocket handler
            _webSocket = new WebSocketSharp.WebSocket(url);
            // Trace level sends every library message through Log into the Net category.
            _webSocket.Log.Level = WebSocketSharp.LogLevel.Trace;
            _webSocket.Log.Output = Log;                                                        // Hook up the logger to our own logger
            _webSocket.OnOpen += new EventHandler(WebSocketOnOpen);          // Fires when we connect              
            _webSocket.OnClose += new EventHandler<WebSocketSharp.CloseEventArgs>(WebSocketOnClose);           // Fires if we disconnect
            _webSocket.OnMessage += new EventHandler<WebSocketSharp.MessageEventArgs>(WebSocketOnMessage);     // Fires when we receive a message
            _webSocket.OnError += new EventHandler<WebSocketSharp.ErrorEventArgs>(WebSocketOnError);            // Fires when ever we have an error
        }

        public string name
        {
            get { return _name; }
        }
        public WebSocketSharp.WebSocket webSocket
        {
            get { return _webSocket; }
        }

        private void Log(WebSocketSharp.LogData data, string msg)
        {
            // The second argument from the library is ignored; only the log data message is
            // written.
            Logger.Log(LogCategory.Net, "{0}: Message: {1}", _name, data.Message);
        }

        public void Connect()
        {
            // Connecting is asynchronous; success is reported only through onOpen. The library's
            // ConnectAsync starts its work with a delegate's BeginInvoke, which .NET doesn't support,
            // so its blocking Connect runs on a pool thread instead.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => _webSocket.Connect());
        }

        public void Close()
        {
            // After closing, the wrapped socket is null, so Send, Connect or a second Close
            // throws.
            _webSocket.Close();
            _webSocket = null;
        }

        public void Close(UInt16 code)
        {
            _webSocket.Close(code);
            _webSocket = null;
        }

        public void Send(string data)
        {
            _webSocket.Send(data);
        }

        private void WebSocketOnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            if (onError != null)
            {
                onError(sender, e);
            }
        }

        /// <summary>
        /// The original library sender is passed on, not this wrapper.
        /// </summary>
        private void WebSocketOnMessage(object sender, WebSocketSharp.MessageEventArgs e)
        {
            if (onMessage != null)
            {
                onMessage(sender, e);
            }
        }

        private void WebSocketOnClose(object sender, WebSocketSharp.CloseEventArgs e)
        {
            if (onClose != null)
            {
                onClose(sender, e);
            }
        }

        private void WebSocketOnOpen(object sender, EventArgs e)
        {
            if (onOpen != null)
            {
                onOpen(sender, e);
            }
        }

    }

}
