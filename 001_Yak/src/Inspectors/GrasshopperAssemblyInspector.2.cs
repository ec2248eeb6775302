using System;
using System.Collections.Generic;

namespace Yak.Inspectors
{
  /// <summary>
  /// Inspects an assembly targeting the Grasshopper SDK version 1.0
  /// </summary>
  public class GrasshopperAssemblyInspector : IInspector
  {
    public GrasshopperAssemblyInspector(string filename)
    {
      Filename = filename;
    }

    public string Filename { get; private set; }

    public InspectionInfo Inspect()
    {
      GrasshopperAssemblyInfo ghInfo = null;
      try
      {
        ghInfo = GrasshopperAssemblyInfo.LoadFrom(Filename);
      }
      catch (InspectionException)
      {
        throw;
      }
      catch
      {
        return null; // not a Grasshopper assembly
      }

      if (ghInfo == null)
        return null;

      var info = new InspectionInfo();
      info.Filename = System.IO.Path.GetFileName(Filename);
      info.Name = ghInfo.Name;
      if (!string.IsNullOrEmpty(ghInfo.Version))
        info.Version = ghInfo.Version;
      if (!string.IsNullOrEmpty(ghInfo.AuthorName))
        info.Authors = new List<string> { ghInfo.AuthorName };
      if (!string.IsNullOrEmpty(ghInfo.Description))
        info.Description = ghInfo.Description;
      if (!string.IsNullOrEmpty(ghInfo.AuthorContact))
        info.Url = ghInfo.AuthorContact;
      info.Id = ghInfo.Id;
      info.RhinoCommonVersion = ghInfo.RhinoCommonVersion;
      info.GrasshopperVersion = ghInfo.GrasshopperVersion;

      return info;
    }


    protected IList<InspectionMessage> GetMessages(InspectionInfo info)
    {
      return RhinoPlugInInspector.GetMessages(this, info);
    }
  }
}
