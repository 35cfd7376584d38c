/*
 * Defines the HTTP verb passed to update listeners and its wire form: the value goes out as a
 * 4-byte Int32 and is read back as one.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    public enum HttpAction
    {
        DELETE=0,
        POST=1
    }

    public static class HttpActionMarshaller
    {
        public static int SizeOf(HttpAction value)
        {
            // 4 bytes, since the enum's underlying type is int.
            return sizeof(HttpAction);
        }

        public static void Encode(BinaryWriter toSend, HttpAction value, ConnectionHandler ch)
        {
            toSend.Write((Int32) value);
        }

        public static HttpAction Decode(BinaryReader data, ConnectionHandler ch)
        {
            return (HttpAction) data.ReadInt32();
        }
    }
}
