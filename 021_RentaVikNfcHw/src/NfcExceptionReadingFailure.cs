/*
 * Exception thrown by NFC reads that return no data from the tag.
 */
using System;

namespace RentaVik.NfcHw
{
    public class NfcExceptionReadingFailure : Exception
    {
		public NfcExceptionReadingFailure(string message) : base(message)
		{
		}
    }
}
