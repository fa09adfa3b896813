/*
 * Request base; each subclass inserts its own command byte as the first payload field.
 */
namespace MSP430BSL
{
    public class MessageQueryBase : MessageBase
    {
        public MessageQueryBase(byte command)
        {
        }
    }
}
