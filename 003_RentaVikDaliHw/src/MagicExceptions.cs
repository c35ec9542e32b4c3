using System;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// The MagicNotFoundException is thrown when the Magic Device could not be located or could not be correctly identified.
    /// </summary>
    public class MagicNotFoundException : Exception
    {
        /// <summary>
        /// Create a new instance of a MagicNotFoundException.
        /// </summary>
        public MagicNotFoundException()
        {
        }

        /// <summary>
        /// Create a new instance of a MagicNotFoundException with an error message.
        /// </summary>
        /// <param name="message"></param>
        public MagicNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The MagicWrongVersion is thrown when a connected Magic Device has an incompatible firmware version
    /// </summary>
    public class MagicWrongVersion : Exception
    {
        /// <summary>
        /// Create a new instance of a MagicWrongVersion
        /// </summary>
        public MagicWrongVersion()
        {
        }

        /// <summary>
        /// Create a new instance of a MagicWrongVersion with a custom error message
        /// </summary>
        /// <param name="message"></param>
        public MagicWrongVersion(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The MagicDaliLineFaluire is thrown when the Dali Power Supply for the Dali Line could not be powered on.
    /// </summary>
    public class MagicDaliLineFailure : Exception
    {
        /// <summary>
        /// Create a new instance of a MagicDaliLineFailure
        /// </summary>
        public MagicDaliLineFailure()
        {
        }

        /// <summary>
        /// Create a new instance of a MagicDaliLineFailure with a custom error message
        /// </summary>
        /// <param name="message"></param>
        public MagicDaliLineFailure(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Every exception type here derives straight from Exception, so a handler for one of them does
    /// not catch the others. Only catch(Exception) catches them all.
    /// </summary>
    public class MagicDaliMagicFailure : Exception
    {
        /// <summary>
        /// Carries no message and no extra state.
        /// </summary>
        public MagicDaliMagicFailure()
        {
        }

        /// <summary>
        /// Only the message is stored, through the base Exception constructor.
        /// </summary>
        public MagicDaliMagicFailure(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The MagicDaliTimeout is thrown when the Magic HW could not finish an Dali Query Operation in Time.
    /// </summary>
    public class MagicDaliTimeout : Exception
    {
        /// <summary>
        /// Create a new instance of a MagicDaliTimeout
        /// </summary>
        public MagicDaliTimeout()
        {
        }

        /// <summary>
        /// Create a new instance of a MagicDaliTimeout with a custom error message
        /// </summary>
        /// <param name="message"></param>
        public MagicDaliTimeout(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The MagicAddressingError is thrown when the addressing of an Device can not successfully confirmed.
    /// </summary>
    public class MagicAddressingError : Exception
    {
        /// <summary>
        /// Create a new instance of a MagicAddressingError
        /// </summary>
        public MagicAddressingError()
        {
        }

        /// <summary>
        /// Create a new instance of a MagicAddressingError with a custom error message
        /// </summary>
        /// <param name="message"></param>
        public MagicAddressingError(string message) : base(message)
        {
        }
    }
}
