/*
 * Request carrying command byte 0x11, a three-byte address field and 32 password bytes. The
 * updater sends it before the erase request.
 */
using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
    public class PasswordMessage : MessageQueryBase
    {
        public PasswordMessage()
            : base(0x11)
        {
            byte[] password = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                0xff, 0xff };
            UInt24DataField address = new UInt24DataField(false);
            // Each insert at PayloadIndex pushes earlier ones back. The final order is command,
            // address, then the password bytes in reverse array order, all ahead of the CRC.
            foreach (var b in password)
            {
                FieldList.Insert(MessageBase.PayloadIndex, new ByteDataField(b));
            }
            //yep, it is address 0.
            FieldList.Insert(MessageBase.PayloadIndex, address);
            //this is command and does not occur in reponse
            FieldList.Insert(MessageBase.PayloadIndex, new ByteDataField(0x11));
        }
    }
}
