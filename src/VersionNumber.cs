/*
 * Parses version strings as semantic versions first, and falls back to strict four-part numeric
 * versions. Each parsed value keeps its original text, a normalised text and the underlying parsed
 * object. CompareTo uses whichever parsed object both sides share. For a mixed pair it maps the
 * four-part value onto a plain semantic version and uses the fourth number to break ties.
 */
using System;
using System.Text.RegularExpressions;

namespace Yak
{
  public class VersionNumber : IComparable<VersionNumber>, IEquatable<VersionNumber>
  {
    /// <summary>
    /// A string that fails to parse gives null instead of an exception.
    /// </summary>
    public static explicit operator VersionNumber(string str)
    {
      if (TryParse(str, out var result)) return result;
      return null;
    }

    private string _string;
    private string _normalised;
    private SemanticVersion _semver;
    private System.Version _sysver;

    internal VersionNumber()
    {
       
    }

    public int Major { get; private set; }
    public int Minor { get; private set; }
    public int Patch { get; private set; }
    /// <summary>
    /// Build and Patch share one slot, so the third part of a four-part version and a semantic
    /// patch number are read the same way.
    /// </summary>
    public int Build { get => Patch; private set => Patch = value; }
    public int Revision { get; private set; }
    public string Prerelease { get; private set; }
    public string BuildMetadata { get; private set; }

    public bool IsPrerelease => !string.IsNullOrEmpty(Prerelease);

    public override string ToString() => _string;
    public string ToNormalisedString() => _normalised;

    public bool IsSemVer => _semver != null;

    public static bool TryParse(string version, out string safeVersion, bool normalise = true)
    {
      safeVersion = null;
      var success = TryParse(version, out VersionNumber semver);
      if (!success) return success;
      // The normalise flag chooses between the normalised text and the text as parsed.
      safeVersion = normalise ? semver.ToNormalisedString() : semver.ToString();
      return true;
    }

    public static bool TryParse(string str, out VersionNumber version)
    {
      version = null;

      if (string.IsNullOrWhiteSpace(str)) return false;

      // Because the semantic parse runs first, a three-part string such as 1.2.3 never reaches the
      // four-part path.
      if (SemanticVersion.TryParse(str, out var semver))
      {
        version = FromSemanticVersion(semver);
        return true;
      }

      // The regex rejects leading zeros and any count other than four parts. Version.TryParse
      // still rejects parts that do not fit in an int.
      if (_four.Match(str).Success)
      {
        if (System.Version.TryParse(str, out var sysver))
        {
          version = FromSystemVersion(sysver);
          return true;
        }
      }
      
      return false;
    }

    private static readonly Regex _four = new Regex(@"^(([1-9]\d*|0))\.(([1-9]\d*|0))\.(([1-9]\d*|0))\.(([1-9]\d*|0))$");

    private static VersionNumber FromSemanticVersion(SemanticVersion semver)
    {
      return new VersionNumber
      {
        Major = semver.Major,
        Minor = semver.Minor,
        Patch = semver.Patch,
        Prerelease = semver.Prerelease,
        BuildMetadata = semver.Build,
        _string = semver.ToString(),
        _normalised = semver.ToNormalisedString(),
        _semver = semver,
      };
    }

    private static VersionNumber FromSystemVersion(System.Version sysver)
    {
      return new VersionNumber
      {
        Major = sysver.Major,
        Minor = sysver.Minor,
        Patch = sysver.Build,
        Revision = sysver.Revision,
        _string = sysver.ToString(),
        _normalised = sysver.Revision == 0
          ? $"{sysver.Major}.{sysver.Minor}.{sysver.Build}"
          : sysver.ToString(),
        _sysver = sysver,
      };
    }

    public int CompareTo(VersionNumber other)
    {
      if (IsSemVer && other.IsSemVer)
      {
        return _semver.CompareTo(other._semver);
      }

      if (!IsSemVer && !other.IsSemVer) // both not semver
      {
        return _sysver.CompareTo(other._sysver);
      }

      // When comparing a VersionNumber to a semver, the two inputs are being
      // treated as equivalent (aside from 4-number or irregular versions)
      // with a one adjustment - if the semver wins on tie-breakers, but the
      // inputs would otherwise be equal, the 4-number gets the win by being
      // the later version. This is reflective of how we would treat the two
      // as equivalent. For instance 1.0.8.1 would be after 1.0.8, whereas
      // 1.0.8-beta would be before 1.0.8. 

      int diff;

      if (IsSemVer) // and !other.IsSemVer
      {
        diff = _semver.CompareTo(new SemanticVersion(other.Major, other.Minor, other.Build, "", ""));
        if (diff == 0 && other.Revision > 0)
        {
          diff--;
        }

        return diff;
      }

      // !IsSemVer and other.IsSemVer

      diff = new SemanticVersion(Major, Minor, Build, "", "").CompareTo(other._semver);
      if (diff == 0 && Revision > 0)
      {
        diff++;
      }

      return diff;
    }

    public bool Equals(VersionNumber other) => CompareTo(other) == 0;

    /// <summary>
    /// The hash comes from the normalised text, so a zero revision does not change it.
    /// </summary>
    public override int GetHashCode() => _normalised.GetHashCode();
  }
}
