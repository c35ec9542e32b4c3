using System;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// Exception thrown when the slot in which a magic was previously located is now empty.
    /// </summary>
    /// <remarks>
    /// This event occurs when a Magic HW is "deleted" because we disconnected to the Usb Port to which it was connected
    /// </remarks>
    public class MagicDisconnectedException :Exception
    {
        /// <summary>
        /// Both constructors forward to Exception; no extra state is carried.
        /// </summary>
        public MagicDisconnectedException()
        {

        }
        public MagicDisconnectedException(string message) : base( message)
        {

        }
    }
}
