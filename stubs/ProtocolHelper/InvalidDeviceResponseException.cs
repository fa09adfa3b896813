// Stand-in for the maker's ProtocolHelper library: the exception that src/ throws.
using System;

namespace ProtocolHelper.Exceptions
{
    public class InvalidDeviceResponseException : Exception
    {
        public InvalidDeviceResponseException(string message)
            : base(message)
        {
        }
    }
}
