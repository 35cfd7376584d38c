using System;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Mobilealerti
{
    internal class MobilealertiProxy : IMobilealerti, IProxy
    {
        /// <summary>
        /// Id of the server-side stub this proxy addresses; first field of every request.
        /// </summary>
        public Int32 StubId
        {
            get;
        }

        /// <summary>
        /// Starts at 1 for the reference that created the proxy; the total is sent as the
        /// REMOVE_REF amount.
        /// </summary>
        private int mReferenceCount = 1;
        /// <summary>
        /// Set by ReleaseReferences so the finalizer does not release a second time.
        /// </summary>
        private Boolean mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Module id the connection maps to the name mobilealerti, written after StubId in every
        /// header.
        /// </summary>
        private Byte mModuleId;

        internal MobilealertiProxy(Int32 stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("mobilealerti");
        }

        ~MobilealertiProxy()
        {
            try
            {
                if (!mDisposed)
                    ReleaseReferences();
            }
            catch (Exception)
            {
                //Ignore: The destructor is executed on the finalizer thread and we do not want to crash due to network exceptions.
            }
        }

        public void ReleaseReferences()
        {
            // Set before any network work so that even a failed send leaves the finalizer nothing
            // to redo.
            mDisposed = true;

            // When the connection is down no message is sent, but the proxy is still removed
            // below.
            if (mConnectionHandler.IsConnected)
            {
                // Header 9 bytes plus the Int32 count: 13 bytes.
                int parameterByteSize = 9;
                parameterByteSize += sizeof(int);

                ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
                IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.MOBILEALERTI__REMOVE_REF, mConnectionHandler);
                // Sends the whole accumulated count, e.g. after two IncreaseReferenceCount calls
                // the count is 3 and 3 is sent.
                IntMarshaller.Encode(protocolBuffer.Writer, mReferenceCount, mConnectionHandler);

                ByteStream receiveData = mConnectionHandler.Send(protocolBuffer, true);
                mConnectionHandler.Free(receiveData);
            }

            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            lock(this)
            {
                mReferenceCount++;
            }
        }

        public ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }

        /// <summary>
        /// Size of the arguments only; the caller adds the 9-byte header. A listener is always sent
        /// as a 4-byte id.
        /// </summary>
        private int GetSizeOfParametersForAddUpdateListener(IUpdateListener updateListener)
        {
            int parameterByteSize = 0;
            parameterByteSize += UpdateListenerMarshaller.SizeOf(updateListener);
            return parameterByteSize;
        }

        public void AddUpdateListener(IUpdateListener updateListener)
        {
            // 9 header bytes + 4 for the listener id = 13.
            int parameterByteSize = 9 + GetSizeOfParametersForAddUpdateListener(updateListener);

            ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
            IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.MOBILEALERTI_ADD_UPDATE_LISTENER, mConnectionHandler);
            // Client side, so the listener is registered as a local stub on this connection and
            // its id is sent; the server decodes that id into an UpdateListenerProxy.
            UpdateListenerMarshaller.Encode(protocolBuffer.Writer, updateListener, mConnectionHandler, mBrokers);

            ByteStream receiveBuffer = mConnectionHandler.Send(protocolBuffer, true);
            mConnectionHandler.Free(receiveBuffer);
            // Keeps the listener and the proxy reachable until Send has returned, so neither is
            // collected mid-call.
            System.GC.KeepAlive(updateListener);
            System.GC.KeepAlive(this);
        }

        private int GetSizeOfParametersForGetDeviceId()
        {
            return 0;
        }

        public String GetDeviceId()
        {
            // No arguments: the request is just the 9-byte header.
            int parameterByteSize = 9 + GetSizeOfParametersForGetDeviceId();

            ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
            IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.MOBILEALERTI_GET_DEVICE_ID, mConnectionHandler);

            ByteStream receiveBuffer = mConnectionHandler.Send(protocolBuffer, true);
            // A null reply means the connection dropped; there is no value to decode.
            Dus.Assert(receiveBuffer != null, "The connection was lost unexpectedly during method call but 'Mobilealerti.GetDeviceId' has a return value or out params!");
            String returnValue = StringMarshaller.Decode(receiveBuffer.Reader, mConnectionHandler);
            mConnectionHandler.Free(receiveBuffer);
            System.GC.KeepAlive(this);
            return returnValue;
        }

        private int GetSizeOfParametersForIsAlertingEnabled()
        {
            return 0;
        }

        public Boolean IsAlertingEnabled()
        {
            int parameterByteSize = 9 + GetSizeOfParametersForIsAlertingEnabled();

            ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
            IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.MOBILEALERTI_IS_ALERTING_ENABLED, mConnectionHandler);

            ByteStream receiveBuffer = mConnectionHandler.Send(protocolBuffer, true);
            Dus.Assert(receiveBuffer != null, "The connection was lost unexpectedly during method call but 'Mobilealerti.IsAlertingEnabled' has a return value or out params!");
            // The reply holds only the marshalled bool.
            Boolean returnValue = BoolMarshaller.Decode(receiveBuffer.Reader, mConnectionHandler);
            mConnectionHandler.Free(receiveBuffer);
            System.GC.KeepAlive(this);
            return returnValue;
        }

        private int GetSizeOfParametersForDisableAlerting()
        {
            return 0;
        }

        public void DisableAlerting()
        {
            // Nothing is decoded from the reply; it is only freed.
            int parameterByteSize = 9 + GetSizeOfParametersForDisableAlerting();

            ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
            IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.MOBILEALERTI_DISABLE_ALERTING, mConnectionHandler);

            ByteStream receiveBuffer = mConnectionHandler.Send(protocolBuffer, true);
            mConnectionHandler.Free(receiveBuffer);
            System.GC.KeepAlive(this);
        }
    }
}
