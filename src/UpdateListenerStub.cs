/*
 * Client-side dispatcher for a registered IUpdateListener: Receive reads the module byte and
 * function code, decodes the arguments of UpdateAlerting, frees the request and invokes the
 * listener, replying with an empty buffer. REMOVE_REF requests from the server's proxy pass their
 * amount to the connection's DecreaseStubReferenceCount.
 */
using System;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    internal class UpdateListenerStub : IStub
    {
        internal IUpdateListener Instance
        {
            get;
        }

        public Int32 Id
        {
            get;
        }

        public Object Key
        {
            get;
        }

        /// <summary>
        /// Starts at 1 for the stub's creation.
        /// </summary>
        private int mReferenceCount = 1;
        private readonly Byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;

        internal UpdateListenerStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IUpdateListener instance)
        {
            mModuleId = ch.GetModuleId("mobilealerti");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        public bool LogCall(int methodId)
        {
            return true;
        }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream sendBuffer = null;
            // Module byte is skipped unchecked.
            ByteMarshaller.Decode(data.Reader, ch);
            int functionId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID methodId = (FunctionID) functionId;
            switch (methodId)
            {
                case FunctionID.UPDATELISTENER__REMOVE_REF:
                {
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    sendBuffer = ch.Allocate(0);
                    ch.Free(data);
                }
                break;

                case FunctionID.UPDATELISTENER_UPDATE_ALERTING:
                {
                    // Decoded in the order UpdateListenerProxy writes them, all before the request
                    // is freed.
                    var deviceId = StringMarshaller.Decode(data.Reader, ch);
                    var relativeUrl = StringMarshaller.Decode(data.Reader, ch);
                    var httpAction = HttpActionMarshaller.Decode(data.Reader, ch);
                    var jsonBody = StringMarshaller.Decode(data.Reader, ch);
                    ch.Free(data);
                // Invoked after data is freed, so the listener never sees the request buffer.
                Instance.UpdateAlerting( deviceId,  relativeUrl,  httpAction,  jsonBody );
                    sendBuffer = ch.Allocate(0);
                }
                break;

                default:
                // Only codes 6 and 7 are handled; any IMobilealerti code sent here lands in this
                // branch.
                Dus.Fatal("Unsupported method: " + functionId); break;
            }

            return sendBuffer;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Returns the remaining count after asserting it did not go below zero.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(int amount)
        {
            // Passes the interface type along with the stub to the connection.
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IUpdateListener));
        }

    }
}
