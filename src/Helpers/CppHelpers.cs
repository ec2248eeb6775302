/*
 * Reads manifest metadata (name, version, id, SDK versions, author, website, description) from a
 * native C++ Rhino plug-in by evaluating its exported entry points. Mach-O files are parsed and
 * evaluated without being loaded. Any other file is loaded as a library, and its exported
 * functions are called in-process. Both routes feed Populate through IExportReader, which turns
 * missing or unreadable exports into warnings. Load and read failures become a single error
 * message on the returned InspectionInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Yak.Inspectors;

namespace Yak.Helpers
{
  using Version = System.Version;

  internal class CppHelpers
  {
    public static InspectionInfo TryGetCppProperties(string filename)
    {
      InspectionInfo info = new InspectionInfo { Filename = Path.GetFileName(filename) };

      if (MachOImage.IsMachO(filename))
      {
        IList<MachOImage> images = null;
        try
        {
          images = MachOImage.Open(filename);
          // Prefers the arm64 slice of a universal binary and falls back to x86_64; other
          // architectures are not read.
          var selectedImage = images.FirstOrDefault(i => i.Architecture == MachOImage.Cpu.Arm64)
                        ?? images.FirstOrDefault(i => i.Architecture == MachOImage.Cpu.X86_64);
          if (selectedImage == null)
          {
            info.Messages = new List<InspectionMessage> { new InspectionMessage(LogLevel.Error, info.Filename + " has no arm64 or x86_64 code") };
          }
          else
          {
            Populate(info, new MachOExportReader(selectedImage));
          }
        }
        catch (Exception ex)
        {
          info.Messages = new List<InspectionMessage> { new InspectionMessage(LogLevel.Error, "Could not read " + info.Filename + ": " + ex.Message) };
        }
        finally
        {
          // Images are disposed only after Populate, because MachOExportReader reads from the
          // selected image.
          if (images != null)
            foreach (var img in images)
              img.Dispose();
        }
        return info;
      }

      // Non-Mac path: load the native entry points via LoadLibrary/GetProcAddress.
      try
      {
        // DONT_RESOLVE_DLL_REFERENCES maps the module without loading its dependencies or running
        // its DllMain; LoadedLibraryReader still calls the exports directly.
        IntPtr dll = UnsafeNativeMethods.LoadLibraryEx(filename, IntPtr.Zero, UnsafeNativeMethods.DONT_RESOLVE_DLL_REFERENCES);
        // A failed load returns null rather than an info holding an error, so callers must handle
        // null.
        if (IntPtr.Zero == dll)
          return null;

        try
        {
          Populate(info, new LoadedLibraryReader(dll));
        }
        finally
        {
          // Freed only after Populate, because the readers call into the module's code.
          UnsafeNativeMethods.FreeLibrary(dll);
        }
      }
      catch (DllNotFoundException e)
      {
        // A DllNotFoundException for an existing file on a non-Windows OS is reported as an
        // InspectionException saying Windows C++ plug-ins can't be inspected; otherwise it
        // propagates unchanged.
        if (Yak.Platform.GetOS() != Yak.Platform.OS.Windows && System.IO.File.Exists(filename))
          throw new InspectionException("Inspection failed (can't inspect Windows C++ plug-in)", e);
        throw;
      }
      catch (Exception ex)
      {
        info.Messages = new List<InspectionMessage> { new InspectionMessage(LogLevel.Error, "Could not read " + info.Filename + ": " + ex.Message) };
      }

      return info;
    }

    /// <summary>
    /// Lets Populate read exports the same way whether they come from a loaded module or a parsed
    /// Mach-O image.
    /// </summary>
    private interface IExportReader
    {
      bool HasExport(string name);
      bool TryReadUInt(string name, out uint value);
      bool TryReadWideString(string name, out string value);
      bool TryReadAnsiString(string name, out string value);
    }

    /// <summary>
    /// Matches the readers' TryRead methods, so TryRead&lt;T&gt; can take them as method groups.
    /// </summary>
    private delegate bool ReadExport<T>(string name, out T value);

    // Fills the manifest metadata from a plug-in's exported entry points.
    private static void Populate(InspectionInfo info, IExportReader reader)
    {
      // Every warning from the reads below is collected here and replaces info.Messages at the
      // end.
      var messages = new List<InspectionMessage>();

      if (TryRead<string>(reader, "RhinoPlugInName", "RHINO_PLUG_IN_NAME", reader.TryReadWideString, messages, out var name))
        info.Name = name;

      // The version export is read as an ANSI string, while name, id and the optional text fields
      // are read as wide strings.
      if (TryRead<string>(reader, "RhinoPlugInVersion", "RHINO_PLUG_IN_VERSION", reader.TryReadAnsiString, messages, out var sVersion))
      {
        info.Version = ParseVersion(sVersion);
        if (info.Version == null)
          messages.Add(new InspectionMessage(LogLevel.Warn, "RhinoPlugInVersion returned \"" + sVersion + "\", which is not a version number or a date"));
      }

      if (TryRead<string>(reader, "RhinoPlugInId", "RHINO_PLUG_IN_ID", reader.TryReadWideString, messages, out var id))
      {
        if (Guid.TryParse(id, out var guid))
          info.Id = guid;
        else
          messages.Add(new InspectionMessage(LogLevel.Warn, "RhinoPlugInId returned \"" + id + "\", which is not a GUID"));
      }

      // Both SDK exports share the RHINO_PLUG_IN_DECLARE macro, so a plug-in without it gets two
      // warnings naming the same macro.
      if (TryRead<uint>(reader, "RhinoPlugInSdkVersion", "RHINO_PLUG_IN_DECLARE", reader.TryReadUInt, messages, out var sdkVersion))
        info.RhinoSdkVersion = MajorMinorFromVersion(sdkVersion);

      if (TryRead<uint>(reader, "RhinoPlugInSdkServiceRelease", "RHINO_PLUG_IN_DECLARE", reader.TryReadUInt, messages, out var serviceRelease))
        info.RhinoSdkServiceRelease = MajorMinorFromVersion(serviceRelease);

      // These three have no macro, so a missing export is silent; blank or whitespace values leave
      // the field unset.
      if (TryRead<string>(reader, "RhinoPlugInDeveloperOrganization", null, reader.TryReadWideString, messages, out var developerOrg)
          && !string.IsNullOrWhiteSpace(developerOrg))
        info.Authors = new List<string> { developerOrg };

      if (TryRead<string>(reader, "RhinoPlugInDeveloperWebsite", null, reader.TryReadWideString, messages, out var url)
          && !string.IsNullOrWhiteSpace(url))
        info.Url = url;

      if (TryRead<string>(reader, "RhinoPlugInDescription", null, reader.TryReadWideString, messages, out var description)
          && !string.IsNullOrWhiteSpace(description))
        info.Description = description;

      info.Messages = messages;
    }

    // A missing entry point either warns (the field can be filled in by hand) or is silent
    // (it isn't surfaced in the manifest at all). A present but unreadable one always warns.
    private static bool TryRead<T>(
      IExportReader reader, string symbol, string macro, ReadExport<T> read, List<InspectionMessage> messages, out T value)
    {
      value = default;
      // Checking HasExport first gives a missing export and an unreadable one different messages.
      if (!reader.HasExport(symbol))
      {
        if (macro != null)
          messages.Add(new InspectionMessage(
            LogLevel.Warn, symbol + " is not exported by the plug-in. Add " + macro + " to it so yak can fill in the manifest."));
        return false;
      }

      if (read(symbol, out value))
        return true;

      messages.Add(new InspectionMessage(
        LogLevel.Warn, symbol + " is exported by the plug-in but its value could not be read. Fill in the manifest by hand."));
      return false;
    }

    /// <summary>
    /// Tries an en-US date first, giving year.month.day.minutes-since-midnight, so a time of 14:30
    /// becomes revision 870. Failing that, the string must contain four dot-separated numbers and
    /// parse as a Version. Otherwise null is returned, which Populate reports as a warning.
    /// </summary>
    private static string ParseVersion(string sVersion)
    {
      DateTime date = new DateTime();
      CultureInfo us = new CultureInfo("en-US", false);
      Version v = null;
      if (DateTime.TryParse(sVersion, us, DateTimeStyles.None, out date))
      {
        var timeOfDay = date.TimeOfDay;
        v = new Version(date.Year, date.Month, date.Day, (int)timeOfDay.TotalMinutes);
      }
      else if (Regex.IsMatch(sVersion, @"\d+\.\d+\.\d+\.\d+"))
      {
        Version.TryParse(sVersion, out v);
      }

      return v?.ToString();
    }

    // RhinoPlugInSdkVersion returns a ON_VersionNumber packed into a 32-bit unsigned
    // integer.
    private static Version MajorMinorFromVersion(uint version)
    {
      uint majorVersion = 0;
      uint minorVersion = 0;
      uint year = 0;
      uint month = 0;
      uint dayOfMonth = 0;
      uint branch = 0;
      // ON_VersionNumberParse does the unpacking. Only major and minor are kept, so values that
      // differ only in date or branch give the same Version, and a failed parse gives null.
      if (RhinoSdkVersionNumber.ON_VersionNumberParse(
        version,
        ref majorVersion,
        ref minorVersion,
        ref year,
        ref month,
        ref dayOfMonth,
        ref branch))
      {
        return new Version((int)majorVersion, (int)minorVersion);
      }
      return null;
    }

    // Runs the entry points inside the loaded plug-in.
    private class LoadedLibraryReader : IExportReader
    {
      /// <summary>
      /// Module handle owned by TryGetCppProperties, which frees it after Populate returns.
      /// </summary>
      private readonly IntPtr _module;

      public LoadedLibraryReader(IntPtr module)
      {
        _module = module;
      }

      public bool HasExport(string name)
      {
        return UnsafeNativeMethods.GetProcAddress(_module, name) != IntPtr.Zero;
      }

      public bool TryReadUInt(string name, out uint value)
      {
        value = 0;
        IntPtr fp = UnsafeNativeMethods.GetProcAddress(_module, name);
        if (IntPtr.Zero == fp)
          return false;

        // The export is called as a function returning an integer, and its result is reinterpreted
        // as unsigned.
        var invoke = (UnsafeNativeMethods.GetIntegerInvoke)
          Marshal.GetDelegateForFunctionPointer(fp, typeof(UnsafeNativeMethods.GetIntegerInvoke));
        value = (uint)invoke();
        return true;
      }

      public bool TryReadWideString(string name, out string value)
      {
        value = null;
        // A zero pointer means either there is no export or the function returned null; both
        // report failure.
        IntPtr ip = Invoke(name);
        if (IntPtr.Zero == ip)
          return false;

        value = Marshal.PtrToStringUni(ip);
        return value != null;
      }

      public bool TryReadAnsiString(string name, out string value)
      {
        value = null;
        IntPtr ip = Invoke(name);
        if (IntPtr.Zero == ip)
          return false;

        value = Marshal.PtrToStringAnsi(ip);
        return value != null;
      }

      /// <summary>
      /// Shared by both string readers: it calls the export as a function returning a pointer, and
      /// the caller chooses UTF-16 or ANSI decoding.
      /// </summary>
      private IntPtr Invoke(string name)
      {
        IntPtr fp = UnsafeNativeMethods.GetProcAddress(_module, name);
        if (IntPtr.Zero == fp)
          return IntPtr.Zero;

        var invoke = (UnsafeNativeMethods.GetStringInvoke)
          Marshal.GetDelegateForFunctionPointer(fp, typeof(UnsafeNativeMethods.GetStringInvoke));
        return invoke();
      }
    }

    // Reads the entry points from a MachO image.
    private class MachOExportReader : IExportReader
    {
      /// <summary>
      /// Owned by TryGetCppProperties, which disposes it after Populate; MachOImage does the
      /// evaluation.
      /// </summary>
      private readonly MachOImage _image;

      public MachOExportReader(MachOImage image)
      {
        _image = image;
      }

      public bool HasExport(string name)
      {
        return _image.HasExport(name);
      }

      public bool TryReadUInt(string name, out uint value)
      {
        return _image.TryEvaluateUInt(name, out value);
      }

      public bool TryReadWideString(string name, out string value)
      {
        return _image.TryEvaluateWideString(name, out value);
      }

      public bool TryReadAnsiString(string name, out string value)
      {
        return _image.TryEvaluateAnsiString(name, out value);
      }
    }
  }
}
