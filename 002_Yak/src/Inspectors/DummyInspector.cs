namespace Yak.Inspectors
{
	public class DummyInspector : IInspector
	{
		public Manifest Inspect()
		{
			return null;
		}

		public string Filename
		{
			get{ return "";}
		}
	}
}
