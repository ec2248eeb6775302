/*
 * Records which Rhino version and platform a package targets, and formats that as a tag such as
 * "rh7_0-mac" or "any-any".
 */
using System;

namespace Yak.Helpers
{
  using Version = System.Version;

  public class DistributionTag
  {
    public Yak.Platform.OS Platform { get; set; }
    public System.Version RhinoVersion { get; set; }

    public static DistributionTag FromInspectionInfo(InspectionInfo info)
    {
      if (info == null)
        throw new ArgumentNullException("info");

      var tag = new DistributionTag();
      // Only Mac .rhp bundles are tagged Mac; this method never produces Windows.
      if (info.IsMacRhpBundle)
        tag.Platform = Yak.Platform.OS.Mac;
      else
        tag.Platform = Yak.Platform.OS.Other;

      // The Rhino version falls back from the SDK reference version, to the service release, to
      // one inferred from Grasshopper; with none set it stays null and prints as "any".
      if (info.RhinoSdkReferenceVersion != null)
        tag.RhinoVersion = info.RhinoSdkReferenceVersion;
      else if (info.RhinoSdkServiceRelease != null)
        tag.RhinoVersion = info.RhinoSdkServiceRelease;
      else if (info.GrasshopperVersion != null)
        tag.RhinoVersion = GetRhinoVersionFromGrasshopperVersion(info.GrasshopperVersion);

      return tag;
    }

    public static DistributionTag Any
    {
      get
      {
        return new DistributionTag
        {
          RhinoVersion = null,
          Platform = Yak.Platform.OS.Other
        };
      }
    }

    public override string ToString()
    {
      string strplatform;
      switch (Platform)
      {
        case Yak.Platform.OS.Windows:
          strplatform = "win";
          break;
        case Yak.Platform.OS.Mac:
          strplatform = "mac";
          break;
        default:
          strplatform = "any";
          break;
      }
      // Only major and minor are used, so 7.21 gives "rh7_21".
      var rhver = RhinoVersion != null ? string.Format("rh{0}_{1}", RhinoVersion.Major, RhinoVersion.Minor) : "any";
      return rhver + "-" + strplatform;
    }

    static Version GetRhinoVersionFromGrasshopperVersion(Version gh_ver)
    {
      if (gh_ver >= new Version(6, 0))
        return gh_ver;

      if (gh_ver == new Version(1, 0, 0, 20))
        return new Version(5, 0);

      throw new ArgumentOutOfRangeException("gh_ver", gh_ver.ToString(), "Unable to infer Rhino version from Grasshopper version");
    }
  }
}
