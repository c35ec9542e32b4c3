/*
 * An exception type that wraps another exception as its inner cause, with an empty message.
 */
using System;

namespace evvito.Services.ProjectService
{
    public class ProjectLuminaireImageFileInvalidException : Exception
    {
        public ProjectLuminaireImageFileInvalidException(Exception e) : base("", e)
        {
        }
    }
}
