/*
 * Fallback inspector with an empty filename that inspects nothing.
 */
namespace Yak.Inspectors
{
	public class DummyInspector : IInspector
	{
		public InspectionInfo Inspect()
		{
			return null;
		}

		public string Filename
		{
			get{ return "";}
		}
	}
}
