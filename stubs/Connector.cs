// Stands in for the maker's Ixvera.Proglibs IPC library: the server's listener and the client's
// connect, over TCP on the port that IPC2_PORT sets (47011 by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// A client first sends the module name. The server answers a matching name with one byte and
    /// closes the connection on any other, so that ConnectImpl throws.
    /// </summary>
    public class Connector
    {
        private String mProtocolChksum;
        private TcpListener mListener;
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();

        private static int Port
        {
            get
            {
                return Int32.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT"), out int port) ? port : 47011;
            }
        }

        protected void SetProtocolChksum(String chksum)
        {
            mProtocolChksum = chksum;
        }

        /// <summary>
        /// Listens on loopback, or on every interface when allowRemote is true. Each connection gets
        /// a stub with id 0 from stubFactory, which lives as long as the connection.
        /// </summary>
        protected void RegisterServerImpl(String moduleName, Boolean allowRemote, Type type, Object instance,
                Func<Object, Int32, ConnectionHandler, IStub> stubFactory, List<String> modules)
        {
            var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
            listener.Start();
            mListener = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Task.Run(() => Accept(client, moduleName, instance, stubFactory, modules));
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        private void Accept(TcpClient client, String moduleName, Object instance,
                Func<Object, Int32, ConnectionHandler, IStub> stubFactory, List<String> modules)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                if (new BinaryReader(stream).ReadString() != moduleName)
                {
                    client.Close();
                    return;
                }

                var ch = new ConnectionHandler(client, true, modules);
                ch.AddStub(stubFactory(instance, 0, ch));
                lock (mConnections)
                {
                    mConnections.RemoveAll(c => !c.IsConnected);
                    mConnections.Add(ch);
                }
                stream.WriteByte(1);
            }
            catch (IOException)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Stops listening and closes the server's connections.
        /// </summary>
        protected void UnregisterServerImpl()
        {
            mListener?.Stop();
            mListener = null;
            lock (mConnections)
            {
                foreach (var ch in mConnections)
                    ch.Close();
                mConnections.Clear();
            }
        }

        /// <summary>
        /// Connects to host, or to localhost when host is null.
        /// </summary>
        protected ConnectionHandler ConnectImpl(String moduleName, String host, List<String> modules)
        {
            var client = new TcpClient(host ?? "localhost", Port);
            NetworkStream stream = client.GetStream();
            new BinaryWriter(stream).Write(moduleName);
            if (stream.ReadByte() != 1)
            {
                client.Close();
                throw new IOException("The server refused module " + moduleName);
            }

            return new ConnectionHandler(client, false, modules);
        }

        protected void DisconnectImpl(ConnectionHandler ch)
        {
            ch.Close();
        }
    }
}
