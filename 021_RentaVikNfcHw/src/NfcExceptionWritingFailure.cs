/*
 * Exception type that holds only a message, passed to Exception.
 */
using System;

namespace RentaVik.NfcHw
{
    public class NfcExceptionWritingFailure : Exception
    {
		public NfcExceptionWritingFailure(string message) : base(message)
		{
		}
    }
}
