/*
 * Registers a local IMobilealerti as the server and opens client connections to one, through a
 * single shared Connector instance. The overloads only fill in defaults (allowRemote false, host
 * null, a fresh InterfaceBrokers) before reaching RegisterServerUsingBrokers or
 * ConnectUsingBrokers. A client connect sends a handshake call, gets back a proxy for the server's
 * root object plus the server's version string, and asserts that the version matches its own.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    public class MobilealertiConnector : Connector
    {
        private const String CLIENT_VERSION = "1.0.0";

        /// <summary>
        /// Shared by every static method of the class.
        /// </summary>
        private static MobilealertiConnector sInstance = new MobilealertiConnector();

        public static void RegisterServer(IMobilealerti instance)
        {
            RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }

        public static void RegisterServer(IMobilealerti instance, Boolean allowRemote)
        {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }

        public static void RegisterServerUsingBrokers(IMobilealerti instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }

        public static void RegisterServerUsingBrokers(IMobilealerti instance, Boolean allowRemote, IInterfaceBrokers brokers)
        {
            sInstance.SetProtocolChksum("2AA0A1A361AC4DA4EF407B4287132B84");
            // The factory builds a stub for the registered instance when asked; it captures
            // brokers so those stubs use the same factories.
            sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IMobilealerti), instance,
                    (key, id, ch) => brokers.Mobilealerti.MakeMobilealertiStub(key, id, ch, brokers, instance), new List<string>{"mobilealerti"});
        }

        public static void UnregisterServer()
        {
            sInstance.UnregisterServerImpl();
        }

        public static IMobilealerti Connect()
        {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }

        public static IMobilealerti Connect(string host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        public static IMobilealerti ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
        }

        public static IMobilealerti ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
        {
            var ch = sInstance.ConnectImpl(Defines.ModuleName, host, new List<string>{"mobilealerti"});
            // Handshake header: Int32 stub id 0, Byte module 0, Int32 function
            // MOBILEALERTI__CONNECT (also 0), so 4 + 1 + 4 = 9 bytes.
            var send = ch.Allocate(9);
            IntMarshaller.Encode(send.Writer, (int) FunctionID.MOBILEALERTI__CONNECT, ch);
            ByteMarshaller.Encode(send.Writer, 0, ch);
            IntMarshaller.Encode(send.Writer, 0, ch);
            var receive = ch.Send(send, true);
            // Client side, so the marshaller turns the returned id into a MobilealertiProxy.
            var mobilealerti = MobilealertiMarshaller.Decode(receive.Reader, ch, brokers);
            String serverVersion = StringMarshaller.Decode(receive.Reader, ch);
            ch.Free(receive);
            // The reply buffer is already freed; the stub answers with its own constant, so client
            // and server must carry the same version string.
            Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version ("
                    + serverVersion + " != " + CLIENT_VERSION + ")");
            return mobilealerti;
        }

        public static void Disconnect(IMobilealerti connectorProxy)
        {
            // Only a proxy returned by Connect works here; any other IMobilealerti throws
            // InvalidCastException.
            sInstance.DisconnectImpl(((MobilealertiProxy) connectorProxy).GetConnectionHandler());
        }
    }
}
