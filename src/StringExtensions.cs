/*
 * Builds relative request URIs from a format pattern using invariant culture, so numbers format
 * identically in every locale.
 */
using System;
using System.Globalization;

namespace Yak
{
  internal static class StringExtensions
  {
    public static Uri FormatUri(this string pattern, params object[] args)
    {
      return new Uri(string.Format(CultureInfo.InvariantCulture, pattern, args), UriKind.Relative);
    }
  }
}
