/*
 * Failover helpers that send the same request to each Connection in turn and return the first
 * usable answer. Errors are collected along the way. An AggregateException is thrown only after
 * every connection has been tried, and it has no inner exceptions if all of them merely returned
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Yak
{
  internal static class MultipleServers
  {
    internal static async Task<T> Get<T>(Connection[] connections, Uri endpoint)
    {
      // obj keeps its value across iterations. A null result moves on to the next connection just
      // as an exception does.
      T obj = default;
      List<Exception> ex_list = new List<Exception>();
      foreach (Connection connection in connections)
      {
        try
        {
          obj = await connection.Get<T>(endpoint);
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
        }
        if (obj != null)
          return obj;
      }
      throw new AggregateException(ex_list);
    }

    internal static async Task<string> GetAsset(Connection[] connections, Uri endpoint)
    {
      string result = null;
      List<Exception> ex_list = new List<Exception>();
      foreach (Connection connection in connections)
      {
        try
        {
          result = await connection.GetAsset(endpoint);
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
        }
        if (result != null)
          return result;
      }
      throw new AggregateException(ex_list);
    }

    internal static async Task<Stream> GetAsStream(Connection[] connections, Uri endpoint)
    {
      Stream result = null;
      List<Exception> ex_list = new List<Exception>();
      foreach (Connection connection in connections)
      {
        // An attempt that throws, or returns null while other connections remain untried, moves on
        // to the next connection. Only the last connection's null comes back without an exception.
        // Example: the first connection throws, and the second, the last, returns null, so null is
        // returned.
        int failures = ex_list.Count;
        try
        {
          result = await connection.GetAsStream(endpoint);
        }
        catch (Exception ex)
        {
          ex_list.Add(ex);
        }
        if (ex_list.Count == failures && (result != null || connection == connections[connections.Length - 1]))
          return result;
      }
      throw new AggregateException(ex_list);
    }
  }
}
