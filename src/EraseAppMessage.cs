/*
 * Bootloader request whose only payload is the command byte 0x15; the updater sends it in its
 * erase step.
 */
using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
    public class EraseAppMessage : MessageQueryBase
    {
        public EraseAppMessage()
            : base(0x15)
        {
            FieldList.Insert(PayloadIndex, new ByteDataField(0x15));
        }
    }
}
