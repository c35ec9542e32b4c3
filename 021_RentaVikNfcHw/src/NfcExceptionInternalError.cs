/*
 * Exception type that holds only a message, passed to Exception.
 */
using System;

namespace RentaVik.NfcHw
{
    public class NfcExceptionInternalError : Exception
    {
		public NfcExceptionInternalError(string message) : base(message)
		{
		}
    }
}
