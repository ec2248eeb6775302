/*
 * Base for the clients: it holds a non-empty array of package sources. Validate refuses to proceed
 * unless at least one source is enabled. GetSingleApiPackageRepository lets write operations run
 * only against exactly one API-backed source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Yak
{
  public abstract class ClientBase
  {
    protected ClientBase(IPackageRepository[] sources)
    {
      Ensure.ArgumentNotNullOrEmptyEnumerable(sources);
      this.Sources = sources;
    }

    public IPackageRepository[] Sources { get; }

    /// <summary>
    /// Only the all-disabled case is refused here. The client loops still query every source in
    /// Sources, disabled ones included.
    /// </summary>
    protected void Validate()
    {
      if (!this.Sources.Any(s => s.IsEnabled))
        throw new InvalidOperationException("No sources are enabled");
    }

    /// <summary>
    /// This throws for two or more sources even when one of them is an ApiPackageRepository.
    /// Publishing, ownership and yank calls therefore need a client built with a single source.
    /// </summary>
    protected ApiPackageRepository GetSingleApiPackageRepository()
    {
      if (this.Sources.Length == 1 && this.Sources[0] is ApiPackageRepository)
        return (ApiPackageRepository) this.Sources[0];
      throw new InvalidOperationException("Too many sources or invalid source");
    }
  }
}
