/*
 * Picks an inspector for a folder by checking only its top level. The first .rhp file wins, then
 * the first .gha file, and otherwise a DummyInspector.
 */
using System.IO;
using Yak.Inspectors;
using Yak.Helpers;

namespace Yak.Helpers
{
	public static class Content
	{
		public static IInspector GetInspector(string path)
		{
			string [] found;
			found = Directory.GetFiles(path, "*.rhp", SearchOption.TopDirectoryOnly);
			if (found.Length > 0)
			{
				return new RhinoPlugInInspector(found[0]);
			}
			found = Directory.GetFiles(path, "*.gha", SearchOption.TopDirectoryOnly);
			if (found.Length > 0)
			{
				return new GrasshopperAssemblyInspector(found[0]);
			}
			return new DummyInspector();
		}
	}
}
