using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.Core.Loader
{
    /// <summary>
    /// The command listener receives commands from remote clients and
    /// forwards them to the component command handler.
    /// </summary>
    public class LoaderCommandListener
    {
        /// <summary>
        /// Name of the loader thread.
        /// </summary>
        private const string THREAD_NAME = "LdrCmdListener";

        /// <summary>
        /// The loader instance used for logging.
        /// </summary>
        private Loader loader;

        /// <summary>
        /// Listener socket.
        /// </summary>
        private Socket listener;

        /// <summary>
        /// The command handler.
        /// </summary>
        private RemoteCommandHandler handler;

        /// <summary>
        /// Used when accessing the socket.
        /// </summary>
        private object socketLock = new object();

        /// <summary>
        /// Creates a new instance of the command listener.
        /// </summary>
        /// <param name="loader">the loader instance used for logging</param>
        /// <param name="handler">the handler. The handler is used to process remote commands</param>
        public LoaderCommandListener(Loader loader, RemoteCommandHandler handler)
        {
            this.loader = loader;
            this.handler = handler;
        }

        /// <summary>
        /// Start listening.
        /// </summary>
        /// <seealso cref="Stop()"/>
        public bool Start()
        {
            lock (socketLock)
            {
                try
                {
                    this.StartListening();
                }
                catch (Exception e)
                {
                    loader.Logger.Log(loader, LogMessageType.Fatal | LogMessageType.IPC, "Error creating command listener socket: " + e.Message);
                    if (listener != null)
                    {
                        try
                        {
                            listener.Close();
                        }
                        catch (Exception) { };
                    }
                    return false;
                }
            }
            loader.Log(loader, LogMessageType.IPC, "Command listener started successfully");
            return true;
        }

        /// <summary>
        /// Stop listening.
        /// </summary>
        /// <seealso cref="Start()"/>
        public void Stop()
        {
            // close listener socket, if there is one.
            lock (socketLock)
            {
                try
                {
                    listener.Close();
                }
                catch (Exception e)
                {
                    loader.Logger.Log(loader, LogMessageType.Error | LogMessageType.IPC, "Error while closing command listener socket: " + e.Message);
                }
                listener = null;
            }
        }

        /// <summary>
        /// Starts the listener socket.
        /// </summary>
        public void StartListening()
        {
            IPEndPoint localEP = new IPEndPoint(loader.CommandListenerIp, loader.CommandPort);
            listener = new Socket(
                AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // assign listener to ports
            listener.Bind(localEP);
            listener.Listen(10);

            listener.BeginAccept(
                new AsyncCallback(AcceptCallback),
                listener);
        }

        /// <summary>
        /// gets called when the commandlistener socket accepts a connection request.
        /// </summary>
        /// <param name="ar">the async status</param>
        public void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Get the socket that handles the client request.
                Socket listener;

                // acquire lock to get exclusive Listener access
                lock (socketLock)
                {
                    // if the listener was set to null, we won't accept the connection
                    if (this.listener == null)
                        return;

                    listener = this.listener.EndAccept(ar);
                }

                this.loader.Logger.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC,
                    "CommandListener, client {0} connected.", listener.RemoteEndPoint);

                StateObject state = new StateObject();
                state.workSocket = listener;

                // get more data from client
                listener.BeginReceive(
                    state.buffer, 0, 1024, SocketFlags.None,
                    new AsyncCallback(ReadCallback), state);

                // the listener socket may be null when the listener port has been closed,
                // but there are still connections left (all connections have not been closed yet)
                // So we only BeginAccept if we are sure..
                // acquire lock to get exclusive Listener access
                lock (socketLock)
                {
                    this.listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        this.listener);
                }
            }
            catch (Exception e)
            {
                // log the error and keep accepting further connections
                this.loader.Logger.Log(this.loader, LogMessageType.Error | LogMessageType.IPC,
                    "CommandListener, accepting connection failed: {0}", e.Message);
                try
                {
                    lock (socketLock)
                    {
                        if (this.listener != null)
                            this.listener.BeginAccept(new AsyncCallback(AcceptCallback), this.listener);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// This gets called when data from an accepted socket arrives.
        /// </summary>
        /// <param name="ar">the async status</param>
        public void ReadCallback(IAsyncResult ar)
        {
            Socket handler = null;
            try
            {
                // Retrieve the state object and the handler socket
                // from the asynchronous state object.
                String content = String.Empty;
                StateObject state = (StateObject)ar.AsyncState;
                handler = state.workSocket;

                // Read data from the client socket. 
                int bytesRead = handler.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // There  might be more data, so store the data received so far.
                    state.sb.Append(Encoding.ASCII.GetString(
                        state.buffer, 0, bytesRead));

                    // Check for end-of-file tag. If it is not there, read 
                    // more data.
                    content = state.sb.ToString();
                    if (content.IndexOf("\n\n") > -1)
                    {
                        // All the data has been read from the 
                        // client. Handle the request.
                        this.HandleRequest(content.Substring(0, content.IndexOf("\n\n")), state);
                    }
                    else if (content.IndexOf("\r\n\r\n") > -1)
                    {
                        // All the data has been read from the 
                        // client. Handle the request.
                        this.HandleRequest(content.Substring(0, content.IndexOf("\r\n\r\n")), state);
                    }
                    else
                    {
                        // Not all data received. Get more.
                        handler.BeginReceive(state.buffer, 0, 1024, 0, new AsyncCallback(ReadCallback), state);
                    }
                }
                else
                {
                    // the client closed the connection
                    handler.Close();
                }
            }
            catch
            {
                // things are messed up beyond comprehension. give up
                if (handler != null)
                {
                    try
                    {
                        handler.Close();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// This gets called when a remote command has been received.
        /// The request gets invoked on the commandhandler.
        /// </summary>
        /// <param name="request">the command name</param>
        /// <param name="state">the socket state. (needed to send a result)</param>
        private void HandleRequest(String request, StateObject state)
        {
            this.loader.Logger.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC,
                "CommandListener, handling request '{0}' from {1}.", request, state.workSocket.RemoteEndPoint.ToString());

            string result = this.handler(request);
            this.Send(state.workSocket, result);
        }

        /// <summary>
        /// Send a string result to the remote client.
        /// </summary>
        /// <param name="handler">Client to send result to</param>
        /// <param name="data">The data to send (max 1024 bytes)</param>
        private void Send(Socket handler, String data)
        {
            this.loader.Logger.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC,
                "CommandListener, sending '{0}' to {1}.", data, handler.RemoteEndPoint);

            // Convert the string data to byte data using ASCII encoding.
            byte[] byteData = Encoding.ASCII.GetBytes(data + "\n\n");

            // Begin sending the data to the remote device.
            try
            {
                handler.BeginSend(byteData, 0, byteData.Length, 0,
                    new AsyncCallback(SendCallback), handler);
            }
            catch (Exception e)
            {
                this.loader.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC | LogMessageType.Error,
                             "CommandListener, Error, sending to {0} failed: {1}", handler.RemoteEndPoint, e.Message);
                handler.Close();
            }
        }

        /// <summary>
        /// This gets called when a response has been sent to a remote client.
        /// </summary>
        /// <param name="ar">the async status</param>
        private void SendCallback(IAsyncResult ar)
        {
            // set thread name for this thread (appears in logs)
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = THREAD_NAME;

            // Retrieve the socket from the state object.
            Socket handler = (Socket)ar.AsyncState;

            try
            {
                // Complete sending the data to the remote device.
                int bytesSent = handler.EndSend(ar);
                this.loader.Logger.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC,
                    "CommandListener, Sent {0} bytes to {1}.", bytesSent, handler.RemoteEndPoint);

                this.loader.Logger.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC,
                "CommandListener, closing connection {0}", handler.RemoteEndPoint);

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }
            catch (Exception e)
            {
                this.loader.Logger.Log(this.loader, LogMessageType.Debug | LogMessageType.IPC | LogMessageType.Error,
                             "CommandListener, Error while sending to {0}: {1}", handler.RemoteEndPoint, e.Message);
            }
        }
    }
}
