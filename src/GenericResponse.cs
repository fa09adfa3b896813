/*
 * Reply layout with two one-byte payload fields; BslTransport treats a nonzero MessageCode as an
 * error.
 */
using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
    public class GenericResponse : MessageResponseBase
    {
        readonly ByteDataField _indicator = new ByteDataField();
        readonly ByteDataField _messageCode = new ByteDataField();

        public GenericResponse()
        {
            FieldList.Insert(PayloadIndex, _messageCode);
            // Inserted second at the same index, so the indicator comes before the message code on
            // the wire.
            FieldList.Insert(PayloadIndex, _indicator);
        }

        public byte Indicator { get { return _indicator.Value; } }
        public byte MessageCode { get { return _messageCode.Value; } }
    }
}
