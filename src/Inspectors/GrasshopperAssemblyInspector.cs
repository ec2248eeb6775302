/*
 * Reads a plug-in assembly's metadata through GrasshopperAssemblyInfo and copies the fields it has
 * into an InspectionInfo. It then adds warnings for a Name, Version or Id that is missing or could
 * not be determined. If the assembly info cannot be loaded, Inspect returns null, unless the
 * failure was an InspectionException, which is passed on to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Yak.Inspectors
{
    public class GrasshopperAssemblyInspector : IInspector
    {
        public GrasshopperAssemblyInspector(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; private set; }

        public InspectionInfo Inspect()
        {
            GrasshopperAssemblyInfo ghai = null;
            // Only InspectionException propagates; any other load failure leaves ghai null, so the
            // file is reported as not inspectable.
            try
            {
                ghai = GrasshopperAssemblyInfo.LoadFrom(Filename);
            }
            catch (InspectionException)
            {
                throw;
            }
            catch { }
            if (ghai == null)
                return null;

            var inspection = new InspectionInfo();
            inspection.Filename = Path.GetFileName(Filename);
            inspection.Name = ghai.Name;
            // Empty fields are left unset, so InspectionInfo keeps its own values for them.
            if (!String.IsNullOrEmpty(ghai.Version))
                inspection.Version = ghai.Version;
            if (!String.IsNullOrEmpty(ghai.AuthorName))
                inspection.Authors = new List<string>() { ghai.AuthorName };
            if (!String.IsNullOrEmpty(ghai.Description))
                inspection.Description = ghai.Description;
            if (!String.IsNullOrEmpty(ghai.AuthorContact))
                inspection.Url = ghai.AuthorContact;
            if (ghai.IsKnown("Id"))
                inspection.Id = ghai.Id;
            // Both host versions are copied as they are, even when empty.
            inspection.RhinoCommonVersion = ghai.RhinoCommonVersion;
            inspection.GrasshopperVersion = ghai.GrasshopperVersion;
            inspection.Messages = GetMissingInfoMessages(inspection.Filename, ghai);
            return inspection;
        }

        static List<InspectionMessage> GetMissingInfoMessages(string filename, GrasshopperAssemblyInfo gh_info)
        {
            var messages = new List<InspectionMessage>();
            void Warn(string message)
            {
                messages.Add(new InspectionMessage(LogLevel.Warn, message));
            }
            // A load error still produces a result, with a warning added alongside the other
            // checks.
            if (gh_info.LoadError != null)
                Warn($"Couldn't load {filename} to read the rest of its GH_AssemblyInfo ({gh_info.LoadError})");
            // Each field either could not be determined at all, or was determined but is blank; a
            // Name of "  " gives the second warning.
            if (!gh_info.IsKnown("Name"))
                Warn($"Couldn't work out the Name of {filename}");
            else if (String.IsNullOrWhiteSpace(gh_info.Name))
                Warn($"{filename} doesn't set a Name in its GH_AssemblyInfo");
            if (!gh_info.IsKnown("Version"))
                Warn($"Couldn't work out the Version of {filename}");
            else if (String.IsNullOrWhiteSpace(gh_info.Version))
                Warn($"{filename} doesn't set a Version in its GH_AssemblyInfo");
            if (!gh_info.IsKnown("Id"))
                Warn($"Couldn't work out the Id of {filename}");
            else if (gh_info.Id == Guid.Empty)
                Warn($"{filename} has an empty Id");
            return messages;
        }

        protected IList<InspectionMessage> GetMessages(InspectionInfo info) => RhinoPlugInInspector.GetMessages(this, info, null);
    }
}
