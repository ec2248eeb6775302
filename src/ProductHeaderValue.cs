/*
 * Names the product that uses the library; it leads the User-Agent header as "name/version".
 */
namespace Yak
{
    public class ProductHeaderValue
    {
        public ProductHeaderValue(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Version) ? Name : Name + "/" + Version;
        }
    }
}
