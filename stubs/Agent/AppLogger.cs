// Stand-in for the maker's Agent.Core logging library: only the member that src/ calls.
using System;
using System.Diagnostics;

namespace Agent.Core.Logging
{
    public static class AppLogger
    {
        public static void WriteAndLogException(Exception e)
        {
            Trace.WriteLine(e.ToString());
        }
    }
}
