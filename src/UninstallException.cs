/*
 * Reports a failed package removal using a caller-supplied message.
 */
using System;

namespace Yak
{
    [Serializable]
    public class UninstallException : Exception
    {
        public UninstallException(string message) : base(message) { }
    }
}
