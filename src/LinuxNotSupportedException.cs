/*
 * Declares a serializable exception type that carries no custom data.
 */
using System;
using System.Security.Permissions;

namespace Yak
{
    [Serializable]
    public class LinuxNotSupportedException : Exception
    {
        /// <summary>
        /// Only constructor, so the message stays the Exception default.
        /// </summary>
        public LinuxNotSupportedException()
            : base()
        { }
    }
}
