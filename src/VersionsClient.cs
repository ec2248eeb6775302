/*
 * Version-level reads and downloads across the configured sources, plus yank and unyank on a
 * single API source. Get, Download and GetIconAsStream try sources in order and return the result
 * of the first one that doesn't throw. GetAll asks every source, merges with VersionComparer and
 * sorts newest first by NumberAsVersionNumber. The Download overloads funnel into the
 * five-argument form, which defaults to strict mode with no progress reporting and no
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Yak
{

  public class VersionsClient : ClientBase
  {
    public VersionsClient(IPackageRepository[] sources)
      : base(sources)
    {
    }

    public async Task<Version> Get(string name, string number)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(number);
      this.Validate();
      Version r = null;
      List<Exception> ex_list = new List<Exception>();
      foreach (IPackageRepository s in this.Sources)
      {
        try
        {
          r = await s.GetVersion(name, number).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
          continue;
        }
        break;
      }
      // Errors surface only when every source threw. Example: with two sources, one throwing and
      // one returning null, the result is null, not an exception.
      if (r != null || ex_list.Count < this.Sources.Length)
        return r;
      if (ex_list.Count == 1)
        ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
      throw new AggregateException(ex_list);
    }

    public async Task<Version[]> GetAll(string name)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      this.Validate();
      List<Version> items = new List<Version>();
      List<Exception> ex_list = new List<Exception>();
      foreach (IPackageRepository s in this.Sources)
      {
        try
        {
          // Results from later sources go through Union with VersionComparer. Union yields the
          // first occurrence of each equal pair, so an earlier source's entry wins on duplicates.
          if (items.Count == 0)
          {
            items.AddRange(await s.GetAllVersions(name).ConfigureAwait(false));
          }
          else
          {
            // Union is deferred. ToList materializes it before items is replaced, so each pass
            // merges into a concrete list.
            items = items.Union(await s.GetAllVersions(name).ConfigureAwait(false), new VersionComparer()).ToList();
          }
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
        }
      }
      // Unlike PackagesClient.GetAll, partial failure is tolerated here. Example: source A returns
      // 3 versions and source B throws, so items holds 3, ex_list has 1 of 2, and the sorted 3 are
      // returned. If every source answers with nothing and at least one didn't throw, an empty
      // array comes back.
      if (items.Any() || ex_list.Count < this.Sources.Length)
        return items.OrderByDescending(v => v.NumberAsVersionNumber).ToArray();
      if (ex_list.Count == 1)
        ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
      throw new AggregateException(ex_list);
    }

    public Task<string> Download(string name, string number)
    {
      // new CancellationToken() equals CancellationToken.None. Strict mode comes from the next
      // overload.
      return this.Download(name, number, null, new CancellationToken());
    }

    public Task<string> Download(string name, string number, IProgress<float> progress, CancellationToken ct)
    {
      return this.Download(name, number, true, progress, ct);
    }

    /// <summary>
    /// strict is passed unchanged to each source's Download, so its effect is decided there. The
    /// returned string is whatever the first non-throwing source produced.
    /// </summary>
    public async Task<string> Download(
      string name,
      string number,
      bool strict,
      IProgress<float> progress,
      CancellationToken ct)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(number);
      this.Validate();
      string r = null;
      List<Exception> ex_list = new List<Exception>();
      // All attempts share the same ct. A cancellation thrown by one source is caught like any
      // other error, and the loop moves on to the next source with the same token.
      foreach (IPackageRepository s in this.Sources)
      {
        try
        {
          r = await s.Download(name, number, strict, progress, ct).ConfigureAwait(false);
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
      // ExceptionDispatchInfo rethrows the single failure with its original stack trace. The
      // AggregateException after it is reached only with two or more failures.
      if (ex_list.Count == 1)
        ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
      throw new AggregateException(ex_list);
    }

    public async Task<Stream> GetIconAsStream(string name, string number)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(number);
      this.Validate();
      Stream r = null;
      List<Exception> ex_list = new List<Exception>();
      foreach (IPackageRepository s in this.Sources)
      {
        try
        {
          // This client neither reads nor disposes the stream; it goes straight to the caller. A
          // null from a non-throwing source ends the search and is returned as null.
          r = await s.GetIconAsStream(name, number).ConfigureAwait(false);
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
      if (ex_list.Count == 1)
        ExceptionDispatchInfo.Capture(ex_list[0]).Throw();
      throw new AggregateException(ex_list);
    }

    /// <summary>
    /// Unlike the reads, Yank and Unyank skip Validate. They throw InvalidOperationException unless
    /// the client has exactly one API source.
    /// </summary>
    public Task Yank(string name, string number)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(number);
      return this.GetSingleApiPackageRepository().Yank(name, number);
    }

    public Task Unyank(string name, string number)
    {
      Ensure.ArgumentNotNullOrEmptyString(name);
      Ensure.ArgumentNotNullOrEmptyString(number);
      return this.GetSingleApiPackageRepository().Unyank(name, number);
    }
  }
}
