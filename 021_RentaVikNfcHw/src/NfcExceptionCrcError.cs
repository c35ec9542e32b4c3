/*
 * Exception thrown when a CRC checksum over tag data is not zero.
 */
using System;

namespace RentaVik.NfcHw
{
    public class NfcExceptionCrcError : Exception
    {
		public NfcExceptionCrcError(string message) : base(message)
		{
		}
    }
}
