/*
 * Exception type that holds only a message, passed to Exception.
 */
using System;

namespace RentaVik.NfcHw
{
    public class NfcExceptionEcgIsOn : Exception
    {
		public NfcExceptionEcgIsOn(string message) : base(message)
		{
		}
    }
}
