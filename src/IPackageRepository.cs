/*
 * Contract for a package source. It covers search, package and version lookups, icon streams and
 * downloads, along with an enabled switch and a callback that receives a log level and a message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Yak
{
  public interface IPackageRepository
  {
    bool IsEnabled { get; set; }

    Action<LogLevel, string> Log { get; set; }

    Task<Package[]> Search(string search);

    Task<Package> GetPackage(string name);

    Task<Package[]> GetAllPackages();

    Task<Version> GetVersion(string name, string number);

    Task<Version[]> GetAllVersions(string name);

    Task<Stream> GetIconAsStream(string name, string number);

    Task<string> Download(string name, string number);

    /// <summary>
    /// These overloads add progress reporting as a float and cancellation, and the last one also
    /// takes a strict flag.
    /// </summary>
    Task<string> Download(string name, string number, IProgress<float> progress, CancellationToken ct);

    Task<string> Download(string name, string number, bool strict, IProgress<float> progress, CancellationToken ct);
  }
}
