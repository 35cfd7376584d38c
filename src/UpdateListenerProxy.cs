using System;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Mobilealerti
{
    internal class UpdateListenerProxy : IUpdateListener, IProxy
    {
        public Int32 StubId
        {
            get;
        }

        private int mReferenceCount = 1;
        /// <summary>
        /// Guards against a second release from the finalizer.
        /// </summary>
        private Boolean mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private Byte mModuleId;

        internal UpdateListenerProxy(Int32 stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("mobilealerti");
        }

        ~UpdateListenerProxy()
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
            // Set first so a failing send does not leave the finalizer to release again.
            mDisposed = true;

            if (mConnectionHandler.IsConnected)
            {
                // 9-byte header + 4-byte count = 13 bytes.
                int parameterByteSize = 9;
                parameterByteSize += sizeof(int);

                ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
                IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.UPDATELISTENER__REMOVE_REF, mConnectionHandler);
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

        /// <summary>
        /// Argument bytes only, in the order they are written: three strings plus 4 bytes for the
        /// action.
        /// </summary>
        private int GetSizeOfParametersForUpdateAlerting(String deviceId, String relativeUrl, HttpAction httpAction, String jsonBody)
        {
            int parameterByteSize = 0;
            parameterByteSize += StringMarshaller.SizeOf(deviceId);
            parameterByteSize += StringMarshaller.SizeOf(relativeUrl);
            parameterByteSize += HttpActionMarshaller.SizeOf(httpAction);
            parameterByteSize += StringMarshaller.SizeOf(jsonBody);
            return parameterByteSize;
        }

        public void UpdateAlerting(String deviceId, String relativeUrl, HttpAction httpAction, String jsonBody)
        {
            int parameterByteSize = 9 + GetSizeOfParametersForUpdateAlerting(deviceId, relativeUrl, httpAction, jsonBody);

            ByteStream protocolBuffer = mConnectionHandler.Allocate(parameterByteSize);
            IntMarshaller.Encode(protocolBuffer.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(protocolBuffer.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(protocolBuffer.Writer, (int) FunctionID.UPDATELISTENER_UPDATE_ALERTING, mConnectionHandler);
            StringMarshaller.Encode(protocolBuffer.Writer, deviceId, mConnectionHandler);
            StringMarshaller.Encode(protocolBuffer.Writer, relativeUrl, mConnectionHandler);
            // Order must match the decode order in UpdateListenerStub: deviceId, relativeUrl,
            // httpAction, jsonBody.
            HttpActionMarshaller.Encode(protocolBuffer.Writer, httpAction, mConnectionHandler);
            StringMarshaller.Encode(protocolBuffer.Writer, jsonBody, mConnectionHandler);

            ByteStream receiveBuffer = mConnectionHandler.Send(protocolBuffer, true);
            mConnectionHandler.Free(receiveBuffer);
            // Keeps the proxy from being finalized, and its stub released, until Send has
            // returned.
            System.GC.KeepAlive(this);
        }
    }
}
