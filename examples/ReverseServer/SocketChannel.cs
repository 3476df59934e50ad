/*
 * The caller's part of the reverse server: a channel over an accepted socket. It reads the
 * remote unit's logon block ("name=value" lines ended by an empty line) with NameValueParser,
 * byte by byte so that nothing after the block is taken from the socket, and turns Ready with
 * the block as its Properties. No block within InitializationTimeout, or a bad one, gives Error.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ZALRIVO.CS.Utils.Comm.ReverseServer;

class SocketChannelFactory : IChannelFactory
{
    public IChannel CreateChannel(Socket socket)
    {
        return new SocketChannel(socket);
    }
}

class SocketChannel : IChannel
{
    static int lastId;
    readonly Socket socket;
    readonly ChannelSettings settings = new ChannelSettings();
    readonly object locker = new object();
    ChannelState state = ChannelState.Initial;
    NameValueCollection properties = new NameValueCollection();

    public SocketChannel(Socket socket)
    {
        this.socket = socket;
        ID = Interlocked.Increment(ref lastId);
        ConnectTime = DateTime.Now;
        new Thread(ReadLogon) { IsBackground = true }.Start();
    }

    public event ChannelStateChangedHandler StateChanged;
    public int ID { get; private set; }
    public DateTime ConnectTime { get; private set; }
    public ChannelState State { get { return state; } }
    public NameValueCollection Properties { get { return properties; } }
    public ChannelSettings ChannelProvidedSettings { get { return null; } }
    public bool HasChannelProvidedSettings { get { return false; } }
    public bool IsInUse { get; set; }
    public Socket Socket { get { return socket; } }

    // A socket that is readable with nothing to read has been closed by the remote unit.
    public bool IsAlive
    {
        get
        {
            try { return state == ChannelState.Ready && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0); }
            catch (ObjectDisposedException) { return false; }
        }
    }

    public void ApplySettings(ChannelSettings cs)
    {
        settings.ApplySettings(cs);
        lock (locker)
        {
            if (state == ChannelState.Closed || state == ChannelState.Error)
                return;
            byte[] keepAlive = new byte[12];
            BitConverter.GetBytes(cs.KeepAliveEnabled ? 1u : 0u).CopyTo(keepAlive, 0);
            BitConverter.GetBytes(cs.KeepAliveTime).CopyTo(keepAlive, 4);
            BitConverter.GetBytes(cs.KeepAliveInterval).CopyTo(keepAlive, 8);
            socket.IOControl(IOControlCode.KeepAliveValues, keepAlive, null);
            socket.ReceiveTimeout = socket.SendTimeout = cs.CommunicationTimeout;
        }
    }

    public void Close()
    {
        End(ChannelState.Closed);
    }

    void ReadLogon()
    {
        NameValueParser parser = new NameValueParser();
        byte[] b = new byte[1];
        try
        {
            while (!parser.IsParsingComplete)
            {
                int left = settings.InitializationTimeout - (int)(DateTime.Now - ConnectTime).TotalMilliseconds;
                if (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead))
                    throw new TimeoutException("no logon block within " + settings.InitializationTimeout + " ms");
                if (socket.Receive(b) == 0)
                    throw new IOException("connection closed before the end of the logon block");
                parser.Parse(b[0]);
            }
            properties = parser.GetResult();
            lock (locker)
            {
                if (state != ChannelState.Initial)
                    return;
                state = ChannelState.Ready;
            }
            Raise(ChannelState.Ready);
        }
        catch (Exception ex)
        {
            if (state == ChannelState.Initial)
                Console.WriteLine("channel #{0}: {1}", ID, ex.Message);
            End(ChannelState.Error);
        }
    }

    void End(ChannelState final)
    {
        lock (locker)
        {
            if (state == ChannelState.Closed || state == ChannelState.Error)
                return;
            state = final;
            socket.Close();
        }
        Raise(final);
    }

    void Raise(ChannelState newState)
    {
        ChannelStateChangedHandler handler = StateChanged;
        if (handler != null)
            handler(this, newState);
    }

    public override string ToString()
    {
        string s = "#" + ID;
        foreach (string k in properties)
            s += " " + k + "=" + properties[k];
        return s;
    }
}
