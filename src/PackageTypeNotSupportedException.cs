/*
 * Reports a package type that cannot be installed; the type is kept in Type and included in the
 * message.
 */
using System;

namespace Yak
{
    [Serializable]
    public class PackageTypeNotSupportedException : Exception
    {
        public PackageTypeNotSupportedException(string type)
            : base(string.Format("Yak doesn't currently support installing packages of type \"{0}\".", type))
        {
            Type = type;
        }

        public string Type { get; private set; }
    }
}
