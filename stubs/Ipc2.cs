// Stands in for the maker's Ixvera.Proglibs IPC library: the buffers, proxy and stub contracts and
// marshallers that the interface layer calls.
using System;
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// One buffer with a reader and a writer over it.
    /// </summary>
    public class ByteStream
    {
        private readonly MemoryStream mBuffer;

        public BinaryReader Reader
        {
            get;
        }

        public BinaryWriter Writer
        {
            get;
        }

        internal ByteStream(MemoryStream buffer)
        {
            mBuffer = buffer;
            Reader = new BinaryReader(buffer);
            Writer = new BinaryWriter(buffer);
        }

        internal byte[] ToArray()
        {
            return mBuffer.ToArray();
        }
    }

    public interface IProxy
    {
        Int32 StubId
        {
            get;
        }

        void IncreaseReferenceCount();

        void ReleaseReferences();
    }

    public interface IStub
    {
        Int32 Id
        {
            get;
        }

        Object Key
        {
            get;
        }

        bool LogCall(int methodId);

        ByteStream Receive(ByteStream data, ConnectionHandler ch);

        void IncreaseReferenceCount();

        int DecreaseReferenceCount(int amount);
    }

    public static class IntMarshaller
    {
        public static void Encode(BinaryWriter toSend, Int32 value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static Int32 Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadInt32();
        }
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, Byte value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static Byte Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadByte();
        }
    }

    public static class BoolMarshaller
    {
        public static int SizeOf(Boolean value)
        {
            return sizeof(Boolean);
        }

        public static void Encode(BinaryWriter toSend, Boolean value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static Boolean Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadBoolean();
        }
    }

    /// <summary>
    /// A string goes as an Int32 byte count followed by its UTF-8 bytes.
    /// </summary>
    public static class StringMarshaller
    {
        public static int SizeOf(String value)
        {
            return sizeof(Int32) + Encoding.UTF8.GetByteCount(value);
        }

        public static void Encode(BinaryWriter toSend, String value, ConnectionHandler ch)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static String Decode(BinaryReader data, ConnectionHandler ch)
        {
            int count = data.ReadInt32();
            return Encoding.UTF8.GetString(data.ReadBytes(count));
        }
    }
}
