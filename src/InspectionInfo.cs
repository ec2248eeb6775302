/*
 * Defines what an inspection of a plug-in reports: messages tagged with a log level, and package
 * facts. Only the reference SDK version and the message list are computed; every other member
 * simply stores its value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Yak
{
    public class InspectionMessage
    {
        public InspectionMessage(LogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public LogLevel Level { get; set; }

        public string Message { get; set; }
    }

    public class InspectionInfo
    {
        IList<InspectionMessage> _messages;

        public string Filename { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public List<string> Authors { get; set; }
        public string Description { get; set; }
        public string License { get; set; }
        public string Url { get; set; }
        public Guid Id { get; internal set; }
        public bool IsGrasshopper2PlugIn { get; set; }
        public List<Guid> ComponentIds { get; set; }
        public System.Version RhinoSdkVersion { get; set; }
        public System.Version RhinoSdkServiceRelease { get; set; }
        public System.Version RhinoCommonVersion { get; set; }
        public System.Version GrasshopperVersion { get; set; }
        public System.Version Grasshopper2Version { get; set; }
        /// <summary>
        /// Returns the later of the RhinoCommon and Grasshopper 2 versions, or whichever one is
        /// set. For example, 7.0 and 8.1 give 8.1, and null with 8.1 gives 8.1. The result is null
        /// only when both are null.
        /// </summary>
        public System.Version RhinoSdkReferenceVersion
        {
            get
            {
                if (RhinoCommonVersion == null)
                {
                    return Grasshopper2Version;
                }
                else
                {
                    if (Grasshopper2Version == null)
                        return RhinoCommonVersion;
                    return Grasshopper2Version > RhinoCommonVersion ? Grasshopper2Version : RhinoCommonVersion;
                }
            }
        }
        public bool IsMacRhpBundle { get; set; }
        public string TargetFramework { get; set; }
        public System.Version TargetFrameworkVersion { get; set; }
        public InspectionArchitecture? Architecture { get; set; }
        /// <summary>
        /// While unset or set to null, this reads as an empty fixed-size array, so enumerating
        /// needs no null check, but Add throws until a real list is assigned.
        /// </summary>
        public IList<InspectionMessage> Messages { get => _messages ?? Array.Empty<InspectionMessage>(); set => _messages = value; }
    }
}
