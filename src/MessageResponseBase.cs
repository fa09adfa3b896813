/*
 * Response base that adds nothing to MessageBase; subclasses insert their payload fields.
 */
namespace MSP430BSL
{
    public class MessageResponseBase : MessageBase
    {
    }
}
