using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
    public class ResetMessage : MessageQueryBase
    {
        public ResetMessage()
            : base(0x1C)
        {
            FieldList.Insert(2, new ByteDataField(0x1C));
        }
    }
}
