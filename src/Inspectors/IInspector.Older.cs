/*
 * Contract shared by inspectors: the inspected file's name and a Manifest read from it.
 */
namespace Yak.Inspectors
{
	public interface IInspector
	{
		Manifest Inspect();
		string Filename { get;}
	}
}
