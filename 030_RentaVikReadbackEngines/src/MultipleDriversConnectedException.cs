using System;

namespace RentaVik.ReadbackEngines
{
    /// <summary>
    /// Thrown when bank 0 shows more than one physical driver on the bus; the message is the
    /// operator's message key.
    /// </summary>
    public class MultipleDriversConnectedException : Exception
    {
        public MultipleDriversConnectedException(string message) : base(message)
        {
        }
    }
}
