// Stands in for the maker's Ixvera.Proglibs IPC library: one TCP connection that carries calls both
// ways, with the stubs and proxies that live on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// A frame is an Int32 payload length, an Int32 call number, a kind byte and the payload. A call's
    /// payload starts with the stub id; its reply carries the same call number, so it finds its
    /// waiting caller. Calls that arrive are served off the reading thread, so a call made while
    /// serving one, in either direction, still gets its reply.
    /// </summary>
    public class ConnectionHandler
    {
        private const Byte CALL = 0;
        private const Byte REPLY = 1;
        private const Byte FAILED = 2;

        private readonly TcpClient mClient;
        private readonly NetworkStream mStream;
        private readonly List<String> mModules;
        private readonly Object mLock = new Object();
        private readonly Dictionary<Int32, (IStub Stub, Type Type)> mStubs = new Dictionary<Int32, (IStub, Type)>();
        private readonly Dictionary<Int32, WeakReference<IProxy>> mProxies = new Dictionary<Int32, WeakReference<IProxy>>();
        private readonly Dictionary<Int32, TaskCompletionSource<ByteStream>> mWaiting =
                new Dictionary<Int32, TaskCompletionSource<ByteStream>>();
        private Int32 mNextStubId = 1;
        private Int32 mNextCallNumber = 0;

        public Boolean IsServer
        {
            get;
        }

        public Boolean IsConnected
        {
            get;
            private set;
        } = true;

        internal ConnectionHandler(TcpClient client, Boolean isServer, List<String> modules)
        {
            mClient = client;
            mClient.NoDelay = true;
            mStream = client.GetStream();
            IsServer = isServer;
            mModules = modules;
            new Thread(ReadFrames) { IsBackground = true }.Start();
        }

        public Byte GetModuleId(String name)
        {
            return (Byte) mModules.IndexOf(name);
        }

        public ByteStream Allocate(int size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        public void Free(ByteStream data)
        {
            data?.Reader.Dispose();
        }

        /// <summary>
        /// Returns the reply, or null when the connection is gone or no reply is waited for. A call
        /// that failed on the other side throws here with that side's message.
        /// </summary>
        public ByteStream Send(ByteStream data, Boolean waitForReply)
        {
            var reply = new TaskCompletionSource<ByteStream>(TaskCreationOptions.RunContinuationsAsynchronously);
            Int32 number;
            lock (mLock)
            {
                if (!IsConnected)
                    return null;
                number = ++mNextCallNumber;
                if (waitForReply)
                    mWaiting[number] = reply;
            }

            Write(number, CALL, data.ToArray());
            return waitForReply ? reply.Task.GetAwaiter().GetResult() : null;
        }

        public IStub GetOrCreateStub(Object key, Type type, Func<Object, Int32, ConnectionHandler, IStub> factory)
        {
            lock (mLock)
            {
                foreach (var entry in mStubs.Values)
                {
                    if (ReferenceEquals(entry.Stub.Key, key) && entry.Type == type)
                    {
                        entry.Stub.IncreaseReferenceCount();
                        return entry.Stub;
                    }
                }

                IStub stub = factory(key, mNextStubId, this);
                mStubs[mNextStubId++] = (stub, type);
                return stub;
            }
        }

        /// <summary>
        /// Adds a stub that no key finds, such as the one a server makes for stub id 0.
        /// </summary>
        internal void AddStub(IStub stub)
        {
            lock (mLock)
            {
                mStubs[stub.Id] = (stub, null);
            }
        }

        public IStub GetStub(int id)
        {
            lock (mLock)
            {
                return mStubs.TryGetValue(id, out var entry) ? entry.Stub : null;
            }
        }

        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mLock)
            {
                if (stub.DecreaseReferenceCount(amount) == 0)
                    mStubs.Remove(stub.Id);
            }
        }

        /// <summary>
        /// Proxies are held weakly, so that a proxy nobody uses is collected and its finalizer
        /// releases the stub.
        /// </summary>
        public IProxy GetOrCreateProxy(int stubId, Func<Int32, ConnectionHandler, IProxy> factory)
        {
            lock (mLock)
            {
                if (mProxies.TryGetValue(stubId, out var weak) && weak.TryGetTarget(out var proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }

                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int stubId)
        {
            lock (mLock)
            {
                mProxies.Remove(stubId);
            }
        }

        /// <summary>
        /// Ends the connection: every waiting Send returns null, and the stubs on it are dropped.
        /// </summary>
        internal void Close()
        {
            List<TaskCompletionSource<ByteStream>> waiting;
            lock (mLock)
            {
                if (!IsConnected)
                    return;
                IsConnected = false;
                waiting = new List<TaskCompletionSource<ByteStream>>(mWaiting.Values);
                mWaiting.Clear();
                mStubs.Clear();
            }

            mClient.Close();
            foreach (var reply in waiting)
                reply.TrySetResult(null);
        }

        private void Write(Int32 number, Byte kind, byte[] payload)
        {
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(payload.Length);
            writer.Write(number);
            writer.Write(kind);
            writer.Write(payload);
            try
            {
                lock (mStream)
                {
                    mStream.Write(frame.GetBuffer(), 0, (int) frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }

        private void ReadFrames()
        {
            var reader = new BinaryReader(mStream);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    int number = reader.ReadInt32();
                    Byte kind = reader.ReadByte();
                    byte[] payload = reader.ReadBytes(length);
                    if (kind == CALL)
                    {
                        Task.Run(() => Serve(number, payload));
                        continue;
                    }

                    TaskCompletionSource<ByteStream> reply;
                    lock (mLock)
                    {
                        mWaiting.Remove(number, out reply);
                    }
                    if (kind == REPLY)
                        reply?.TrySetResult(new ByteStream(new MemoryStream(payload)));
                    else
                        reply?.TrySetException(new InvalidOperationException(Encoding.UTF8.GetString(payload)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The peer closed the connection, or this side did.
            }

            Close();
        }

        private void Serve(Int32 number, byte[] payload)
        {
            Byte kind = REPLY;
            byte[] result;
            try
            {
                var data = new ByteStream(new MemoryStream(payload));
                int stubId = data.Reader.ReadInt32();
                IStub stub = GetStub(stubId) ?? throw new InvalidOperationException("No stub with id " + stubId);
                result = stub.Receive(data, this)?.ToArray() ?? Array.Empty<byte>();
            }
            catch (Exception e)
            {
                kind = FAILED;
                result = Encoding.UTF8.GetBytes(e.Message);
            }

            Write(number, kind, result);
        }
    }
}
