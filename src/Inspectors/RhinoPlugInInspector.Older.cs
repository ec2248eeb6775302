using Yak.Helpers;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Yak.Inspectors
{
	public class RhinoPlugInInspector : IInspector
	{
		public RhinoPlugInInspector(string filename)
		{
			this.Filename = filename;
		}

		public string Filename
		{
			get;
			private set;
		}

		public Manifest Inspect()
		{
			if (!File.Exists(this.Filename))
			{
				return null;
			}
			if (!Path.GetExtension(this.Filename).Equals(".rhp", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			// attempt manipulation in managed code if possible
			AppDomain.CurrentDomain.AssemblyResolve -= GrasshopperAssemblyInfo.CurrentDomain_AssemblyResolve;
			AppDomain.CurrentDomain.AssemblyResolve += GrasshopperAssemblyInfo.CurrentDomain_AssemblyResolve;
			try
			{
				Assembly ass = Assembly.LoadFrom(this.Filename);
				Assembly rhinocommon = Assembly.Load("RhinoCommon");

				Manifest manifest = new Manifest();

				// attempt to get name from AssemblyTitleAttribute
				AssemblyTitleAttribute titAttr = this.GetAssemblyAttribute<AssemblyTitleAttribute>(ass);
				if (titAttr != null)
				{
					manifest.Name = titAttr.Title;
				}

				// attempt to get semantic version from AssemblyInformationalVersion
				AssemblyInformationalVersionAttribute infVerAttr = this.GetAssemblyAttribute<AssemblyInformationalVersionAttribute>(ass);
				if (infVerAttr != null)
				{
					manifest.Version = infVerAttr.InformationalVersion;
				}
				else
				{
					FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(ass.Location);
					manifest.Version = fvi.ProductVersion;
				}

				// attempt to get url from the ProductOnline entry of Rhino.PlugIns.PlugInDescriptionAttribute
				foreach (CustomAttributeData attr in ass.CustomAttributes)
				{
					if (attr.AttributeType.FullName == "Rhino.PlugIns.PlugInDescriptionAttribute")
					{
						int type = (int)attr.ConstructorArguments.ElementAt(0).Value;
						if (type == 4)
						{
							// ProductOnline						
							string productOnline = (string)attr.ConstructorArguments.ElementAt(1).Value;
							manifest.Url = productOnline;
							break;
						}
					}
				}

				// attempt to get description from AssemblyDescriptionAttribute
				AssemblyDescriptionAttribute desAttr = this.GetAssemblyAttribute<AssemblyDescriptionAttribute>(ass);
				if (desAttr != null)
				{
					manifest.Description = desAttr.Description;
				}

				// attempt to get guid from GuidAttribute
				GuidAttribute guidAttr = this.GetAssemblyAttribute<GuidAttribute>(ass);
				if (guidAttr != null)
				{
					manifest.Secret = new ManifestSecret() {Id = new Guid(guidAttr.Value) };
				}

				return manifest;
			}
			catch (FileNotFoundException)
			{
				// this is likely to be because the file is C++ (managed code must not depend on C++)
			}
			catch (BadImageFormatException)
			{
				return TryGetCppProperties();
			}
			catch (FileLoadException fex)
			{
				// this is likely to happen if the file is blocked
				throw new InspectionException("Inspection failed (assembly blocked)", fex);
			}
			return null;
		}

		public T GetAssemblyAttribute<T>(Assembly ass) where T : Attribute
		{
			object[] attributes = ass.GetCustomAttributes(typeof(T), false);
			if (attributes == null || attributes.Length == 0)
				return null;
			return attributes.OfType<T>().SingleOrDefault();
		}

		public Manifest TryGetCppProperties()
		{
			Manifest manifest = new Manifest();
			IntPtr librarymodule = IntPtr.Zero;

			try
			{

				librarymodule = UnsafeNativeMethods.LoadLibraryEx(Filename, IntPtr.Zero, UnsafeNativeMethods.DONT_RESOLVE_DLL_REFERENCES);
				if (IntPtr.Zero == librarymodule)
				{
					return null;
				}

				IntPtr ptrProc;

				// product name
				ptrProc = UnsafeNativeMethods.GetProcAddress(librarymodule, "RhinoPlugInName"/*NO_LOC*/);
				if (IntPtr.Zero != ptrProc)
				{
					// Return type is UTF-16 char*
					var ptr = ((UnsafeNativeMethods.GetStringInvoke)Marshal.GetDelegateForFunctionPointer(ptrProc, typeof(UnsafeNativeMethods.GetStringInvoke)))();
					manifest.Name = Marshal.PtrToStringUni(ptr);
				}

				// version
				ptrProc = UnsafeNativeMethods.GetProcAddress(librarymodule, "RhinoPlugInVersion"/*NO_LOC*/);
				if (IntPtr.Zero != ptrProc)
				{
					var ptr = ((UnsafeNativeMethods.GetStringInvoke)Marshal.GetDelegateForFunctionPointer(ptrProc, typeof(UnsafeNativeMethods.GetStringInvoke)))();
					string version = Marshal.PtrToStringAnsi(ptr);

					// the version may be given as a date (en-US) or as a four-component version number

					// Try as a date first
					DateTime timestamp = default(DateTime);
					CultureInfo enUS = new CultureInfo("en-US", false);
					Version msftv = null;
					if (DateTime.TryParse(version, enUS, DateTimeStyles.None, out timestamp))
					{
						var time = timestamp.TimeOfDay;
						msftv = new Version(timestamp.Year, timestamp.Month, timestamp.Day, (int)time.TotalMinutes);
					}
					// Try msft version number as a fallback
					else if (Regex.IsMatch(version, @"\d+\.\d+\.\d+\.\d+"/*NO_LOC*/))
					{
						msftv = new Version(version);
					}

					if(msftv != null)
						manifest.Version = Yak.Helpers.VersionNumber.FromMsftVersionNumber(msftv.ToString());
				}

				// guid
				ptrProc = UnsafeNativeMethods.GetProcAddress(librarymodule, "RhinoPlugInId"/*NO_LOC*/);
				if (IntPtr.Zero != ptrProc)
				{
					var ptr = ((UnsafeNativeMethods.GetStringInvoke)Marshal.GetDelegateForFunctionPointer(ptrProc, typeof(UnsafeNativeMethods.GetStringInvoke)))();
					var strGuid = Marshal.PtrToStringUni(ptr);
					manifest.Secret = new ManifestSecret() { Id = new Guid(strGuid) };
				}

			}
			catch (Exception ex)
			{
				// unknown exception -- if we're not on windows, throw
				if (Platform.GetOS() != Platform.OS.Windows)
					throw new InspectionException("Inspection failed (not .NET and not on Windows)", ex);
			}
			finally
			{
				if (IntPtr.Zero != librarymodule)
					UnsafeNativeMethods.FreeLibrary(librarymodule);
			}

			return manifest;
		}
	}
}
