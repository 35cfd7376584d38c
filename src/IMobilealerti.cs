/*
 * Holds the wire function codes and the factories that build proxies and stubs for both remote
 * interfaces. Connector and marshaller code reach every factory through
 * IInterfaceBrokers.Mobilealerti, so a caller can pass its own InterfaceBrokers whose broker
 * subclass overrides the virtual Make methods. The Get...Instance methods unwrap a stub back to
 * the local object it serves.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System;

namespace Ixvera.IFace.Mobilealerti
{
    /// <summary>
    /// Codes written as an Int32 after the 9-byte call header; both interfaces share one numbering,
    /// so each stub's switch handles only its own subset.
    /// </summary>
    public enum FunctionID
    {
        MOBILEALERTI__CONNECT=0,
        MOBILEALERTI__REMOVE_REF=1,
        MOBILEALERTI_ADD_UPDATE_LISTENER=2,
        MOBILEALERTI_GET_DEVICE_ID=3,
        MOBILEALERTI_IS_ALERTING_ENABLED=4,
        MOBILEALERTI_DISABLE_ALERTING=5,
        UPDATELISTENER__REMOVE_REF=6,
        UPDATELISTENER_UPDATE_ALERTING=7
    }

    public class InterfaceBroker
    {
        public virtual IProxy MakeMobilealertiProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new MobilealertiProxy(id, ch, brokers);
        }

        public virtual IStub MakeMobilealertiStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers,
                IMobilealerti instance)
        {
            return new MobilealertiStub(key, id, ch, brokers, instance);
        }

        /// <summary>
        /// Casts without checking, so a stub of another type throws InvalidCastException.
        /// </summary>
        public virtual IMobilealerti GetMobilealertiInstance(IStub stub)
        {
            return ((MobilealertiStub) stub).Instance;
        }

        public virtual IProxy MakeUpdateListenerProxy(Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new UpdateListenerProxy(id, ch, brokers);
        }

        public virtual IStub MakeUpdateListenerStub(Object key, Int32 id, ConnectionHandler ch, IInterfaceBrokers brokers,
                IUpdateListener instance)
        {
            return new UpdateListenerStub(key, id, ch, brokers, instance);
        }

        public virtual IUpdateListener GetUpdateListenerInstance(IStub stub)
        {
            return ((UpdateListenerStub) stub).Instance;
        }
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Mobilealerti
        {
            get;
        }
    }

    public class InterfaceBrokers : IInterfaceBrokers
    {
        public InterfaceBrokers()
        {
            Mobilealerti = new InterfaceBroker();
        }

        public InterfaceBroker Mobilealerti
        {
            get;
        }
    }
}

/// <summary>
/// ModuleName is the name the connector registers and connects under.
/// </summary>
internal struct Defines
{
    public const String ModuleName = "MOBILEALERTI";
}
