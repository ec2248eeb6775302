/*
 * Contract for examining one file, named by Filename, and returning InspectionInfo.
 */
namespace Yak.Inspectors
{
  public interface IInspector
  {
    InspectionInfo Inspect();

    string Filename { get; }
  }
}
