/*
 * Exception carrying a message and an integer Id that cannot change after construction.
 */
using System;

namespace evvito.Services.DriverService
{
    public class MultiDriverIncompatibleException : Exception
    {
        public int Id { get; }

        public MultiDriverIncompatibleException(string msg, int id) : base(msg)
        {
            Id = id;
        }
    }
}
