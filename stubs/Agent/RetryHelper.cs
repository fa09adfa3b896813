// Stand-in for the maker's Agent.Core library: only the member that src/ calls.
using System;
using System.Threading;

namespace Agent.Core.Misc
{
    public static class RetryHelper
    {
        /// <summary>
        /// Runs action up to tries times, waiting delayMs between tries. onException sees every
        /// failure; when it returns false, or the last try failed, the exception is rethrown.
        /// </summary>
        public static void RetryOnException<TException>(Action action, Func<TException, bool> onException,
            int tries, int delayMs) where TException : Exception
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (TException e)
                {
                    if (!onException(e) || attempt >= tries)
                    {
                        throw;
                    }
                }
                Thread.Sleep(delayMs);
            }
        }
    }
}
