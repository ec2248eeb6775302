/*
 * Argument checks shared by the clients and the repository factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Yak
{
    internal static class Ensure
    {
        public static void ArgumentNotNullOrEmptyString(string value, [CallerArgumentExpression("value")] string name = null)
        {
            if (value == null)
                throw new ArgumentNullException(name);
            if (value.Length == 0)
                throw new ArgumentException("String cannot be empty", name);
        }

        public static void ArgumentNotNullOrEmptyEnumerable<T>(IEnumerable<T> value, [CallerArgumentExpression("value")] string name = null)
        {
            if (value == null)
                throw new ArgumentNullException(name);
            if (!value.Any())
                throw new ArgumentException("List cannot be empty", name);
        }
    }
}
