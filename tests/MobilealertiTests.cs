/*
 * Checks MobilealertiConnector end to end: each test registers a Service as the server, connects a
 * proxy over loopback and checks what reaches either side. xunit makes a new instance for each
 * test and calls Dispose after it, so the server is unregistered and the next test can register
 * again. RecordingBroker overrides the InterfaceBroker factory methods to capture the stubs,
 * proxies and connections they make, which lets tests check reference counts and which objects
 * calls pass through. The last test exercises HttpActionMarshaller on a bare buffer, with no
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Mobilealerti.Tests
{
    /// <summary>
    /// Every test runs a real server and client over loopback. They stay in this one class, so xunit
    /// runs them one after another: the connector is a static singleton.
    /// </summary>
    public class MobilealertiTests : IDisposable
    {
        /// <summary>
        /// Keeps only the last listener it was given, so a test can call it later from the server
        /// side.
        /// </summary>
        private class Service : IMobilealerti
        {
            public IUpdateListener Listener;
            public Boolean Enabled = true;

            public void AddUpdateListener(IUpdateListener updateListener)
            {
                Listener = updateListener;
                // Called back before the reply to AddUpdateListener goes out.
                updateListener.UpdateAlerting("dev-1", "inside", HttpAction.POST, "{\"on\":true}");
            }

            public String GetDeviceId()
            {
                return "dev-1";
            }

            public Boolean IsAlertingEnabled()
            {
                return Enabled;
            }

            public void DisableAlerting()
            {
                Enabled = false;
            }
        }

        /// <summary>
        /// Records each call as its four arguments joined by spaces, for example "dev-1 later
        /// DELETE {}".
        /// </summary>
        private class Listener : IUpdateListener
        {
            public readonly List<String> Calls = new List<String>();

            public void UpdateAlerting(String deviceId, String relativeUrl, HttpAction httpAction, String jsonBody)
            {
                Calls.Add(deviceId + " " + relativeUrl + " " + httpAction + " " + jsonBody);
            }
        }

        /// <summary>
        /// Keeps the last stub and proxy of each kind that it made, with the connection of the stub.
        /// </summary>
        private class RecordingBroker : InterfaceBroker, IInterfaceBrokers
        {
            /// <summary>
            /// Each override below stores what it makes before returning it, so a later stub or
            /// proxy of the same kind replaces an earlier one.
            /// </summary>
            public IStub ServiceStub, ListenerStub;
            public ConnectionHandler ServiceConnection, ListenerConnection;
            public IProxy ServiceProxy, ListenerProxy;

            public InterfaceBroker Mobilealerti
            {
                get { return this; }
            }

            public override IStub MakeMobilealertiStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers,
                    IMobilealerti instance)
            {
                // This is the connection the stub lives on, kept so a test can ask it later
                // whether the stub still exists.
                ServiceConnection = ch;
                return ServiceStub = base.MakeMobilealertiStub(key, id, ch, brokers, instance);
            }

            public override IStub MakeUpdateListenerStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers,
                    IUpdateListener instance)
            {
                ListenerConnection = ch;
                return ListenerStub = base.MakeUpdateListenerStub(key, id, ch, brokers, instance);
            }

            public override IProxy MakeMobilealertiProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                return ServiceProxy = base.MakeMobilealertiProxy(id, ch, brokers);
            }

            public override IProxy MakeUpdateListenerProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                return ListenerProxy = base.MakeUpdateListenerProxy(id, ch, brokers);
            }
        }

        private readonly Service mService = new Service();
        private readonly Listener mListener = new Listener();

        public void Dispose()
        {
            MobilealertiConnector.UnregisterServer();
        }

        [Fact]
        public void ConnectReachesTheRegisteredServer()
        {
            MobilealertiConnector.RegisterServer(mService);

            // Connecting with no host and with "localhost" must both reach the same registered
            // server.
            Assert.Equal("dev-1", MobilealertiConnector.Connect().GetDeviceId());
            Assert.Equal("dev-1", MobilealertiConnector.Connect("localhost").GetDeviceId());
        }

        [Fact]
        public void DisableAlertingRunsOnTheServer()
        {
            MobilealertiConnector.RegisterServer(mService);
            IMobilealerti proxy = MobilealertiConnector.Connect();

            Assert.True(proxy.IsAlertingEnabled());
            proxy.DisableAlerting();
            Assert.False(mService.Enabled);
            // The second read goes to the server again, so it sees the flag that DisableAlerting
            // cleared there.
            Assert.False(proxy.IsAlertingEnabled());
        }

        [Fact]
        public void ServerCallsTheListenerBackInsideACallAndLater()
        {
            MobilealertiConnector.RegisterServer(mService);
            IMobilealerti proxy = MobilealertiConnector.Connect();

            // The Service calls the listener back while it is still serving AddUpdateListener, so
            // the "inside" call is recorded before this call returns.
            proxy.AddUpdateListener(mListener);
            // mService.Listener is the server's proxy for mListener, so this later call also
            // crosses the connection and reaches mListener.
            mService.Listener.UpdateAlerting("dev-1", "later", HttpAction.DELETE, "{}");

            // The order checks that the callback made inside the call arrived before the one made
            // afterwards.
            Assert.Equal(new[] { "dev-1 inside POST {\"on\":true}", "dev-1 later DELETE {}" }, mListener.Calls);
        }

        [Fact]
        public void ReleasingAProxyDropsTheStubOnTheOtherSide()
        {
            var broker = new RecordingBroker();
            MobilealertiConnector.RegisterServerUsingBrokers(mService, broker);
            IMobilealerti proxy = MobilealertiConnector.ConnectUsingBrokers(broker);
            // Adding the same listener twice gives its stub and the server's proxy two references,
            // and one release drops both.
            proxy.AddUpdateListener(mListener);
            proxy.AddUpdateListener(mListener);

            ((IProxy) mService.Listener).ReleaseReferences();
            Assert.Null(broker.ListenerConnection.GetStub(broker.ListenerStub.Id));

            // The service stub is still there because the client has not yet released its own
            // proxy.
            Assert.NotNull(broker.ServiceConnection.GetStub(broker.ServiceStub.Id));
            ((IProxy) proxy).ReleaseReferences();
            Assert.Null(broker.ServiceConnection.GetStub(broker.ServiceStub.Id));
        }

        [Fact]
        public void BrokerOverridesMakeTheStubsAndProxiesTheCallsRunThrough()
        {
            var broker = new RecordingBroker();
            MobilealertiConnector.RegisterServerUsingBrokers(mService, broker);
            IMobilealerti proxy = MobilealertiConnector.ConnectUsingBrokers(broker);
            proxy.AddUpdateListener(mListener);

            // The proxy the connector returns, and the listener the Service receives, must be the
            // objects the broker made.
            Assert.Same(broker.ServiceProxy, proxy);
            // Each proxy's StubId must equal the Id of the stub made for it on the other side.
            Assert.Equal(broker.ServiceStub.Id, broker.ServiceProxy.StubId);
            Assert.Same(broker.ListenerProxy, mService.Listener);
            Assert.Equal(broker.ListenerStub.Id, broker.ListenerProxy.StubId);
        }

        [Fact]
        public void CallsFailAfterDisconnectAndConnectFailsAfterUnregister()
        {
            MobilealertiConnector.RegisterServer(mService);
            IMobilealerti proxy = MobilealertiConnector.Connect();

            MobilealertiConnector.Disconnect(proxy);
            // After Disconnect the proxy still exists, but a call on it throws
            // InvalidOperationException whose message mentions the lost connection.
            var error = Assert.Throws<InvalidOperationException>(() => proxy.GetDeviceId());
            Assert.Contains("connection was lost", error.Message);

            MobilealertiConnector.UnregisterServer();
            // With the server unregistered, nothing is listening, so a new Connect throws
            // SocketException.
            Assert.Throws<SocketException>(() => MobilealertiConnector.Connect());
        }

        [Fact]
        public void HttpActionGoesAsFourBytesAndKeepsUnknownNumbers()
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            // The connection argument is null here, which shows that encoding and decoding this
            // value do not need a connection.
            HttpActionMarshaller.Encode(writer, HttpAction.POST, null);
            // The number 7 is cast to HttpAction to check that the marshaller writes and reads
            // back the raw number as it is.
            HttpActionMarshaller.Encode(writer, (HttpAction) 7, null);
            // The buffer is rewound so that the reader starts at the first value written.
            buffer.Position = 0;
            var reader = new BinaryReader(buffer);

            Assert.Equal(4, HttpActionMarshaller.SizeOf(HttpAction.POST));
            // Two values of four bytes each give a buffer length of 8.
            Assert.Equal(8, buffer.Length);
            Assert.Equal(HttpAction.POST, HttpActionMarshaller.Decode(reader, null));
            Assert.Equal((HttpAction) 7, HttpActionMarshaller.Decode(reader, null));
        }
    }
}
