using ProtoBuf;
using ProtoBuf.Meta;
using ProtoBuf.Serializers;
using com.torvinex.network.proto;

namespace com.torvinex.network
{
    /**
     * Precompiled protobuf model of the gateway's message headers.
     */
    public class DalneTecSerializer : TypeModel,
        ISerializer<ClientServerMessageHeader>,
        ISerializer<ServerClientMessageHeader>
    {
        /// <summary>
        /// Both header types are declared as length-delimited messages.
        /// </summary>
        public SerializerFeatures Features
        {
            get { return SerializerFeatures.CategoryMessage | SerializerFeatures.WireTypeString; }
        }

        public void Write(ref ProtoWriter.State state, ClientServerMessageHeader value)
        {
            state.WriteString(1, value.service);
            state.WriteString(2, value.tokenid);
            // Strings use the overloads that take a field number, while the bool needs its varint
            // field header written first; it is written even when false.
            state.WriteFieldHeader(3, WireType.Varint);
            state.WriteBoolean(value.supportsCompression);
        }

        public ClientServerMessageHeader Read(ref ProtoReader.State state, ClientServerMessageHeader value)
        {
            // A null argument gets a fresh header, while a passed-in header keeps every field that
            // the bytes don't carry.
            value = value ?? new ClientServerMessageHeader();
            int field;
            while ((field = state.ReadFieldHeader()) > 0)
            {
                switch (field)
                {
                    case 1: value.service = state.ReadString(); break;
                    case 2: value.tokenid = state.ReadString(); break;
                    case 3: value.supportsCompression = state.ReadBoolean(); break;
                    default: state.SkipField(); break;
                }
            }
            return value;
        }

        public void Write(ref ProtoWriter.State state, ServerClientMessageHeader value)
        {
            state.WriteString(1, value.tokenid);
            state.WriteFieldHeader(2, WireType.Varint);
            state.WriteInt64(value.timestamp);
            state.WriteFieldHeader(3, WireType.Varint);
            // The status travels as its int value: GW_OK 0, GW_WAIT_AND_RETRY 1, GW_REDIRECT 2.
            state.WriteInt32((int)value.status);
            state.WriteString(4, value.redirectHost);
            state.WriteFieldHeader(5, WireType.Varint);
            state.WriteInt32(value.redirectPort);
            state.WriteFieldHeader(6, WireType.Varint);
            state.WriteBoolean(value.compressed);
        }

        public ServerClientMessageHeader Read(ref ProtoReader.State state, ServerClientMessageHeader value)
        {
            value = value ?? new ServerClientMessageHeader();
            int field;
            while ((field = state.ReadFieldHeader()) > 0)
            {
                switch (field)
                {
                    case 1: value.tokenid = state.ReadString(); break;
                    case 2: value.timestamp = state.ReadInt64(); break;
                    // Any int is cast to GatewayStatus, so an unnamed number arrives as it is
                    // rather than failing.
                    case 3: value.status = (GatewayStatus)state.ReadInt32(); break;
                    case 4: value.redirectHost = state.ReadString(); break;
                    case 5: value.redirectPort = state.ReadInt32(); break;
                    case 6: value.compressed = state.ReadBoolean(); break;
                    default: state.SkipField(); break;
                }
            }
            return value;
        }
    }
}
