/*
 * Builds a block-write query from an address and a data array, and reports whether the data holds
 * any byte other than 0xFF; empty data reports false.
 */
using System.Linq;
using ProtocolHelper.DataFieldTypes;

namespace MSP430BSL
{
	public class WriteBlockMessage : MessageQueryBase
	{
		private readonly ByteArrayDataField _payload;

		public WriteBlockMessage(uint address, byte[] data) :
			base(0x10)
		{
			var addrField = new UInt24DataField(false) { Value = address };
			_payload = new ByteArrayDataField(data);

			// Each insert at PayloadIndex pushes earlier inserts back, so the final order is the
			// byte field, then the address, then the data.
			FieldList.Insert(PayloadIndex, _payload);
			FieldList.Insert(PayloadIndex, addrField);
			FieldList.Insert(PayloadIndex, new ByteDataField(0x10));
		}

		public bool NeedsWrite()
		{
			return _payload.Value.Any(b => b != 0xFF);
		}
	}
}
