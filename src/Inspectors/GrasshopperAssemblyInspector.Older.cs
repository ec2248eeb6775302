/*
 * Builds a package Manifest from a Grasshopper assembly loaded through
 * GrasshopperAssemblyInfo.LoadFrom, copying its name, version, author, contact URL and id; also
 * defines InspectionException.
 */
using System.Collections.Generic;
using System;

namespace Yak.Inspectors
{
	public class GrasshopperAssemblyInspector : IInspector
	{
		public GrasshopperAssemblyInspector(string filename)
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
			GrasshopperAssemblyInfo info = null;
			try
			{
				info = GrasshopperAssemblyInfo.LoadFrom(Filename);
			}
			catch (InspectionException)
			{
				// InspectionException reaches the caller, while every other load failure is
				// swallowed and leaves info null, so Inspect returns null.
				throw;
			}
			catch
			{
				// other weird generic errors
			}

			if (info == null)
			{
				return null;
			}

			// Name and the Secret id are always copied; an empty version, author or contact leaves
			// that manifest field unset.
			Manifest manifest = new Manifest();
			manifest.Name = info.Name;

			// semantic version exact
			if (!string.IsNullOrEmpty(info.Version))
			{
				manifest.Version = info.Version;
			}

			if (!string.IsNullOrEmpty(info.AuthorName))
			{
				manifest.Authors = new List<string>() { info.AuthorName };
			}
			
			if (!string.IsNullOrEmpty(info.AuthorContact))
			{
				manifest.Url = info.AuthorContact;
			}
			manifest.Secret = new ManifestSecret() { Id = info.Id };

			return manifest;
		}
	}

	[Serializable]
	public class InspectionException : Exception
	{
		public InspectionException(string message)
			: base(message)
		{
		}

		public InspectionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
