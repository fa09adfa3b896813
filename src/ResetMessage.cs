/*
 * Bootloader request whose only payload is the command byte 0x1C; the updater sends it after an
 * upload and from its reset command.
 */
using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
    public class ResetMessage : MessageQueryBase
    {
        public ResetMessage()
            : base(0x1C)
        {
            FieldList.Insert(PayloadIndex, new ByteDataField(0x1C));
        }
    }
}
