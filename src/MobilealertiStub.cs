/*
 * Server-side dispatcher for one IMobilealerti instance: Receive reads the module byte and
 * function code from a request, decodes that call's arguments, frees the request, invokes the
 * instance and returns a reply buffer with any result. It also answers the connect handshake with
 * the instance's own id and the server version, and applies REMOVE_REF amounts sent by proxies
 * through the connection's DecreaseStubReferenceCount.
 */
using System;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    internal class MobilealertiStub : IStub
    {
        /// <summary>
        /// The local object calls are forwarded to; InterfaceBroker.GetMobilealertiInstance reads
        /// it.
        /// </summary>
        internal IMobilealerti Instance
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

        private int mReferenceCount = 1;
        private readonly Byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Returned in the connect reply and compared by the client with its own version, which
        /// must be the same string.
        /// </summary>
        private const String SERVER_VERSION = "1.0.0";

        internal MobilealertiStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers, IMobilealerti instance)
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
            // The module byte is read only to move past it; its value is not checked.
            ByteMarshaller.Decode(data.Reader, ch);
            int functionId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID methodId = (FunctionID) functionId;
            switch (methodId)
            {
                // Reply: the instance's stub id (4 bytes) followed by the version string; the
                // instance is encoded through MobilealertiMarshaller, which on the server finds or
                // creates its stub.
                case FunctionID.MOBILEALERTI__CONNECT:
                {
                    int sendSize = 0;
                    sendSize += MobilealertiMarshaller.SizeOf(Instance);
                    sendSize += StringMarshaller.SizeOf(SERVER_VERSION);
                    sendBuffer = ch.Allocate(sendSize);
                    ch.Free(data);
                    MobilealertiMarshaller.Encode(sendBuffer.Writer, Instance, ch, mBrokers);
                    StringMarshaller.Encode(sendBuffer.Writer, SERVER_VERSION, ch);
                }
                break;

                case FunctionID.MOBILEALERTI__REMOVE_REF:
                {
                    // Read before data is freed; the amount is the proxy's whole reference count.
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    // An empty reply still answers the request.
                    sendBuffer = ch.Allocate(0);
                    ch.Free(data);
                }
                break;

                case FunctionID.MOBILEALERTI_ADD_UPDATE_LISTENER:
                {
                    // Server side, so the id becomes an UpdateListenerProxy the instance can keep
                    // and call.
                    var updateListener = UpdateListenerMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                Instance.AddUpdateListener( updateListener );
                    sendBuffer = ch.Allocate(0);
                }
                break;

                case FunctionID.MOBILEALERTI_GET_DEVICE_ID:
                {
                    // No arguments, so the request is freed before the call.
                    ch.Free(data);
                    String returnValue = Instance.GetDeviceId();
                    int sendSize = 0;
                    sendSize += StringMarshaller.SizeOf(returnValue);
                    sendBuffer = ch.Allocate(sendSize);
                    StringMarshaller.Encode(sendBuffer.Writer, returnValue, ch);
                }
                break;

                case FunctionID.MOBILEALERTI_IS_ALERTING_ENABLED:
                {
                    ch.Free(data);
                    Boolean returnValue = Instance.IsAlertingEnabled();
                    int sendSize = 0;
                    sendSize += BoolMarshaller.SizeOf(returnValue);
                    sendBuffer = ch.Allocate(sendSize);
                    BoolMarshaller.Encode(sendBuffer.Writer, returnValue, ch);
                }
                break;

                case FunctionID.MOBILEALERTI_DISABLE_ALERTING:
                {
                    ch.Free(data);
                Instance.DisableAlerting( );
                    sendBuffer = ch.Allocate(0);
                }
                break;

                default:
                // Codes outside this interface, such as the listener's 6 and 7, land here.
                Dus.Fatal("Unsupported method: " + functionId); break;
            }

            return sendBuffer;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Subtracts the amount and asserts the result is not negative; e.g. count 2 minus amount 3
        /// gives -1 and fails the assertion.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        /// <summary>
        /// Goes through the connection rather than calling DecreaseReferenceCount directly, passing
        /// the interface type with the stub.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IMobilealerti));
        }

    }
}
