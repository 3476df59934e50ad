using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZALRIVO.CS.Utils.Comm.ReverseServer;

namespace ZALRIVO.Tests.UtilsComm
{
    public class ReverseServerTests
    {
        // The caller's channel, kept short: it reads the logon block as it is created.
        class LogonChannel : IChannel
        {
            static int lastId;
            readonly Socket socket;
            ChannelState state = ChannelState.Ready;

            public LogonChannel(Socket socket)
            {
                this.socket = socket;
                socket.ReceiveTimeout = 5000;
                NameValueParser parser = new NameValueParser();
                byte[] b = new byte[1];
                while (!parser.IsParsingComplete && socket.Receive(b) == 1)
                    parser.Parse(b[0]);
                Properties = parser.GetResult();
                ID = Interlocked.Increment(ref lastId);
            }

            public event ChannelStateChangedHandler StateChanged;
            public int ID { get; private set; }
            public ChannelState State { get { return state; } }
            public NameValueCollection Properties { get; private set; }
            public bool IsAlive { get { return state == ChannelState.Ready; } }
            public ChannelSettings ChannelProvidedSettings { get { return null; } }
            public bool HasChannelProvidedSettings { get { return false; } }
            public DateTime ConnectTime { get { return DateTime.Now; } }
            public bool IsInUse { get; set; }
            public void ApplySettings(ChannelSettings settings) { }

            public void Close()
            {
                state = ChannelState.Closed;
                socket.Close();
                if (StateChanged != null)
                    StateChanged(this, state);
            }
        }

        class LogonChannelFactory : IChannelFactory
        {
            public IChannel CreateChannel(Socket socket) { return new LogonChannel(socket); }
        }

        class UnitByNameFactory : RemoteUnitFactory
        {
            public UnitByNameFactory(ChannelSettings settings) : base(settings) { }

            protected override IChannelMatcher CreateMatcherForChannel(IChannel channel)
            {
                return new ChannelPropertyMatcher(new[,] { { "name", channel.Properties["name"] } });
            }
        }

        static ChannelManager StartServer(int port)
        {
            ChannelManager manager = new ChannelManager();
            manager.RemoteUnitFactory = new UnitByNameFactory(manager.GetDefaultSettings());
            SocketListener listener = new SocketListener(new LogonChannelFactory(), manager);
            listener.Port = port;
            listener.Start();
            return manager;
        }

        static Socket Unit(int port, string logon)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(IPAddress.Loopback, port);
            s.Send(Encoding.ASCII.GetBytes(logon));
            s.ReceiveTimeout = 5000;
            return s;
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
        }

        static int Channels(ChannelManager manager, string name)
        {
            IRemoteUnit unit = manager.GetRemoteUnit(new ChannelPropertyMatcher(new[,] { { "name", name } }));
            return unit == null ? 0 : unit.TotalChannelCount;
        }

        [Fact]
        public void UnitsConnectAreMatchedAndLent()
        {
            int port = ProgramRun.FreePort();
            ChannelManager manager = StartServer(port);
            Unit(port, "name=a\nserial=1\n\n");
            Unit(port, "name=b\n\n");
            Unit(port, "name=a\nserial=2\n\n");
            WaitFor(() => manager.AllReadyChannels.Length == 3);

            Assert.Equal(2, manager.GetRemoteUnits().Length);
            Assert.Equal(2, Channels(manager, "a"));
            Assert.Equal(1, Channels(manager, "b"));

            IRemoteUnit a = manager.GetRemoteUnit(new ChannelPropertyMatcher(new[,] { { "name", "a" } }));
            IChannel lent = a.GetChannelExclusively();
            Assert.Equal("a", lent.Properties["name"]);
            Assert.True(lent.IsInUse);
            Assert.Equal(1, a.ReadyChannelCount);
            a.ReturnChannel(lent);
            Assert.Equal(2, a.ReadyChannelCount);
            Assert.ThrowsAny<SocketException>(() => StartServer(port));   // the port is taken
        }

        [Fact]
        public void ChannelFailingTheValidatorIsClosedAndGivenToNoUnit()
        {
            int port = ProgramRun.FreePort();
            ChannelManager manager = StartServer(port);
            manager.ChannelValidator = new ChannelPropertyMatcher(new[,] { { "key", "secret" } });
            Socket intruder = Unit(port, "name=x\nkey=guess\n\n");

            Assert.Equal(0, intruder.Receive(new byte[1])); // closed by the server
            Assert.Empty(manager.GetRemoteUnits());
            Assert.Empty(manager.AllReadyChannels);
        }
    }
}
