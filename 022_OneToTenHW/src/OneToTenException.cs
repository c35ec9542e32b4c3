/*
 * Parameterless exception type that adds nothing to the Exception base class.
 */
using System;

namespace OneToTenHW
{
    public class OneToTenInterfaceErrorException : Exception
    {
        public OneToTenInterfaceErrorException()
        {
        }
    }
}
