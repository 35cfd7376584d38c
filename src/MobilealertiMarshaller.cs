/*
 * Converts an IMobilealerti to and from a 4-byte object id. The server owns the real objects and
 * sends stub ids for them; the client holds only proxies and sends back the stub id a proxy
 * carries, so each side decodes an id into its own representation.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    public static class MobilealertiMarshaller
    {
        public static int SizeOf(IMobilealerti value)
        {
            return sizeof(Int32);
        }

        public static void Encode(BinaryWriter toSend, IMobilealerti mobilealerti, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                // On the client the value must be an IProxy; otherwise proxy is null and the write
                // throws.
                var proxy = mobilealerti as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                var stub = ch.GetOrCreateStub(mobilealerti, typeof(IMobilealerti),
                     (key, id, handler) => brokers.Mobilealerti.MakeMobilealertiStub(key, id, handler, brokers, mobilealerti));
                toSend.Write(stub.Id);
            }
        }

        public static IMobilealerti Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IMobilealerti mobilealerti = null;
            int id = data.ReadInt32();

            if (!ch.IsServer)
            {
                mobilealerti = ch.GetOrCreateProxy(id,
                     (stubId, handler) => brokers.Mobilealerti.MakeMobilealertiProxy(stubId, handler, brokers)) as IMobilealerti;
            }
            else
            {
                var stub = ch.GetStub(id);
                 // The id has to name an existing MobilealertiStub on this connection for the
                 // broker's cast to succeed.
                 mobilealerti = brokers.Mobilealerti.GetMobilealertiInstance(stub);
            }

            return mobilealerti;
        }
    }
}
