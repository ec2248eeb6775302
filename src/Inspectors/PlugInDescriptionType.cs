/*
 * The kind of text a Rhino.PlugIns.PlugInDescriptionAttribute carries in its first constructor
 * argument. The older inspector reads 4 as the web address; the author name takes 0.
 */
namespace Yak.Inspectors
{
    public enum PlugInDescriptionType
    {
        AuthorName = 0,
        WebAddress = 4,
    }
}
