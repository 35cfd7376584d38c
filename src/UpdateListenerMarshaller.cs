/*
 * Mirror image of MobilealertiMarshaller for listeners: a listener object lives on the client, so
 * the client registers it as a stub and sends the stub id, while the server turns that id into an
 * UpdateListenerProxy and sends the proxy's StubId when passing it back. Each value is 4 bytes on
 * the wire.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    public static class UpdateListenerMarshaller
    {
        public static int SizeOf(IUpdateListener value)
        {
            return sizeof(Int32);
        }

        public static void Encode(BinaryWriter toSend, IUpdateListener updateListener, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (ch.IsServer)
            {
                // On the server the listener must be an IProxy; otherwise proxy is null and the
                // write throws.
                var proxy = updateListener as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                var stub = ch.GetOrCreateStub(updateListener, typeof(IUpdateListener),
                     (key, id, handler) => brokers.Mobilealerti.MakeUpdateListenerStub(key, id, handler, brokers, updateListener));
                toSend.Write(stub.Id);
            }
        }

        public static IUpdateListener Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IUpdateListener updateListener = null;
            int id = data.ReadInt32();

            if (ch.IsServer)
            {
                updateListener = ch.GetOrCreateProxy(id,
                     (stubId, handler) => brokers.Mobilealerti.MakeUpdateListenerProxy(stubId, handler, brokers)) as IUpdateListener;
            }
            else
            {
                // On the client the id must name an existing UpdateListenerStub for the broker's
                // cast to succeed.
                var stub = ch.GetStub(id);
                 updateListener = brokers.Mobilealerti.GetUpdateListenerInstance(stub);
            }

            return updateListener;
        }
    }
}
