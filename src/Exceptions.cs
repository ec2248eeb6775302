/*
 * Exception hierarchy for the package client, with YakException as the common base.
 * NoCompatibleDistributionException carries the version that had no usable distribution.
 * ApiException can record a status code that it prefixes to its message, and
 * UnexpectedApiException adds no state of its own.
 */
using System;

namespace Yak
{
[Serializable]
  public class YakException : Exception
  {
    public YakException(string message)
      : base(message)
    {
    }

    public YakException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  [Serializable]
  public class NoCompatibleDistributionException : YakException
  {
    public Yak.Version Version { get; private set; }

    /// <summary>
    /// The message reads version.Name and version.Number inside the base-constructor call. A null
    /// version therefore throws NullReferenceException before this constructor body runs.
    /// </summary>
    public NoCompatibleDistributionException(Yak.Version version)
      : base($"No compatible distribution found for {version.Name} ({version.Number})")
    {
      this.Version = version;
    }
  }

  [Serializable]
  public class ApiException : YakException
  {
    public ApiException(string message)
      : base(message)
    {
    }

    public ApiException(string message, int status_code)
      : base(message)
    {
      this.StatusCode = status_code;
    }

    public ApiException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// StatusCode stays 0 unless the status-code constructor set it. Message adds the prefix only
    /// when it is positive: 404 with "Not found" gives "404: Not found".
    /// </summary>
    public int StatusCode { get; private set; }

    public override string Message
    {
      get
      {
        return this.StatusCode <= 0 ? base.Message : $"{this.StatusCode}: {base.Message}";
      }
    }
  }

  [Serializable]
  public class UnexpectedApiException : ApiException
  {
    public UnexpectedApiException(string message)
      : base(message)
    {
    }

    public UnexpectedApiException(string message, Exception ex)
      : base(message, ex)
    {
    }
  }

}
