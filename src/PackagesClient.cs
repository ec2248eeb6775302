/*
 * Package-level queries and management over a list of sources. Get tries sources in order and
 * stops at the first one that answers without throwing. GetAll queries every source and merges the
 * results with PackageExtensions.UnionPackages. Push and the owner calls skip the fan-out and go
 * to the single API source that GetSingleApiPackageRepository requires.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Yak
{

  public class PackagesClient : ClientBase
  {
    public PackagesClient(IPackageRepository[] sources)
      : base(sources)
    {
    }

    public async Task<Package> Get(string name)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      this.Validate();
      Package r = null;
      List<Exception> ex_list = new List<Exception>();
      // A source that returns null without throwing ends the loop, so later sources are never
      // asked. Example: source A throws and source B returns null, so r is null and ex_list holds
      // 1 of 2. Null is then returned instead of an error.
      foreach (IPackageRepository s in this.Sources)
      {
        try
        {
          r = await s.GetPackage(name).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
          continue;
        }
        break;
      }
      if (r != null || ex_list.Count < this.Sources.Length)
        return r;
      // A lone failure is rethrown as-is rather than wrapped, so a single-source client surfaces
      // the source's own exception type.
      if (ex_list.Count == 1)
        ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
      throw new AggregateException(ex_list);
    }

    public async Task<Package[]> GetAll()
    {
      this.Validate();
      List<Package> items = new List<Package>();
      List<Exception> ex_list = new List<Exception>();
      foreach (IPackageRepository s in this.Sources)
      {
        try
        {
          Package[] all = await s.GetAllPackages().ConfigureAwait(false);
          // The first result that leaves the list non-empty seeds it, and later results are merged
          // in. If the first source returns an empty array, the next source seeds instead.
          if (items.Count == 0)
            items.AddRange(all);
          else
            PackageExtensions.UnionPackages(items, all);
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
        }
      }
      // Unlike Get, any single failure throws even when other sources succeeded. Example: with
      // three sources where one throws, that exception is rethrown and the merged packages from
      // the other two are discarded.
      if (ex_list.Count == 1)
        ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
      return ex_list.Count > 1 ? throw new AggregateException(ex_list) : items.ToArray();
    }

    /// <summary>
    /// Both Push overloads require a client with exactly one ApiPackageRepository source. The file
    /// name is not checked here.
    /// </summary>
    public Task Push(string filename) => this.GetSingleApiPackageRepository().Push(filename);

    public Task Push(string filename, IProgress<float> progress)
    {
      return this.GetSingleApiPackageRepository().Push(filename, progress);
    }

    public Task<User[]> GetOwners(string name)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      return this.GetSingleApiPackageRepository().GetOwners(name);
    }

    public Task AddOwner(string name, string email)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(email);
      return this.GetSingleApiPackageRepository().AddOwner(name, email);
    }

    public Task RemoveOwner(string name, string email)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(email);
      return this.GetSingleApiPackageRepository().RemoveOwner(name, email);
    }
  }
}
