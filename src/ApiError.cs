/*
 * The JSON body of an error answer from the package server, and reading an answer into a file.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Yak
{
    public class ApiError
    {
        public string Message { get; set; }
    }

    internal static class HttpContentExtensions
    {
        public static async Task ReadAsFileAsync(this HttpContent content, string path, bool overwrite)
        {
            if (!overwrite && File.Exists(path))
                throw new IOException("File already exists: " + path);
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                await content.CopyToAsync(file).ConfigureAwait(false);
        }
    }
}
