/*
 * A stand-in for the package server, for local runs and tests. It answers the requests that
 * ApiPackageRepository sends (see the README's endpoint table). Pushed .yak files are stored in the
 * data folder as NAME-VERSION-TAG.yak, with owners and yanked versions in state.json beside them;
 * Start reloads both. Tokens map to users; writes need a known token, and writes to a package need
 * one of its owners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace Yak.Stubs
{
    public class PackageServer : IDisposable
    {
        // One version of a package and the stored files of its distributions.
        class Entry
        {
            public Version Version;
            public bool Yanked;
            public List<string> Files = new List<string>();
        }

        class State
        {
            public Dictionary<string, List<User>> Owners;
            public List<string> Yanked;
        }

        static readonly Regex _safe = new Regex(@"^[\w.+-]+$");

        readonly string _folder;
        readonly Dictionary<string, User> _tokens;
        readonly Dictionary<string, List<Entry>> _packages = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<User>> _owners = new Dictionary<string, List<User>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Entry> _files = new Dictionary<string, Entry>();
        readonly object _lock = new object();
        WebApplication _app;

        /// <param name="tokens">token -> the user it signs in</param>
        public PackageServer(string folder, IDictionary<string, User> tokens)
        {
            _folder = Directory.CreateDirectory(folder).FullName;
            _tokens = new Dictionary<string, User>(tokens);
        }

        public string BaseAddress { get; private set; }

        public PackageServer Start(int port)
        {
            BaseAddress = "http://127.0.0.1:" + port + "/";
            Load();
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrelCore().ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
            builder.Services.AddRoutingCore();
            var app = builder.Build();
            app.MapGet("/package/", (HttpContext c) => Search(c.Request.Query["search"]));
            app.MapPost("/package/", (Func<HttpContext, Task<IResult>>)Push);
            app.MapGet("/package/{name}", (string name) => Read(name, null, (p, e) => Json(p)));
            app.MapGet("/package/{name}/version/", (string name) => Read(name, null, (p, e) => Json(p.Versions)));
            app.MapGet("/package/{name}/version/{number}", (string name, string number) => Read(name, number, (p, e) => Json(e.Version)));
            app.MapGet("/package/{name}/version/{number}/icon", (string name, string number) => Read(name, number, (p, e) => Icon(e)));
            app.MapPut("/package/{name}/version/{number}", (HttpContext c, string name, string number) => Yank(c, name, number, false));
            app.MapDelete("/package/{name}/version/{number}", (HttpContext c, string name, string number) => Yank(c, name, number, true));
            app.MapGet("/package/{name}/owner/", (string name) => Owners(name));
            app.MapPut("/package/{name}/owner/{email}", (HttpContext c, string name, string email) => AddOwner(c, name, email));
            app.MapDelete("/package/{name}/owner/{email}", (HttpContext c, string name, string email) => RemoveOwner(c, name, email));
            app.MapGet("/user/", (HttpContext c) => UserOf(c) is User u ? Json(u) : Error(401, "Unknown or missing token"));
            app.MapGet("/download/{file}", (string file) => Download(file));
            app.StartAsync().GetAwaiter().GetResult();
            _app = app;
            return this;
        }

        public void Stop()
        {
            if (_app == null) return;
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _app = null;
        }

        public void Dispose() => Stop();

        /// <summary>Blocks until Ctrl+C or SIGTERM stops the server.</summary>
        public void WaitForShutdown() => _app?.WaitForShutdownAsync().GetAwaiter().GetResult();

        IResult Search(string search)
        {
            bool Has(string s) => string.IsNullOrEmpty(search) || (s != null && s.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            lock (_lock)
            {
                var found = _packages.Values.Select(ToPackage)
                    .Where(p => p != null && (Has(p.Name) || Has(p.Description) || p.Versions.Any(v => v.Keywords?.Any(Has) == true)))
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
                return Json(found);
            }
        }

        // A visible package (and, given a number, its visible version), else 404.
        IResult Read(string name, string number, Func<Package, Entry, IResult> answer)
        {
            lock (_lock)
            {
                var package = _packages.TryGetValue(name, out var entries) ? ToPackage(entries) : null;
                if (package == null) return Error(404, "No package named " + name);
                var entry = number == null ? null : Find(name, number);
                if (number != null && (entry == null || entry.Yanked)) return Error(404, "No version " + number + " of " + name);
                return answer(package, entry);
            }
        }

        IResult Icon(Entry entry)
        {
            if (string.IsNullOrEmpty(entry.Version.Icon)) return Results.NoContent();
            using (var zip = ZipFile.OpenRead(entry.Files[0]))
            using (var memory = new MemoryStream())
            {
                var icon = zip.GetEntry(entry.Version.Icon);
                if (icon == null) return Results.NoContent();
                using (var stream = icon.Open())
                    stream.CopyTo(memory);
                return Results.Bytes(memory.ToArray(), "application/octet-stream");
            }
        }

        IResult Download(string file)
        {
            lock (_lock)
            {
                if (!_files.TryGetValue(file, out var entry) || entry.Yanked) return Error(404, "No file " + file);
                return Results.File(Path.Combine(_folder, file), "application/octet-stream");
            }
        }

        IResult Owners(string name)
        {
            lock (_lock)
                return _owners.TryGetValue(name, out var owners) && _packages.ContainsKey(name) ? Json(owners) : Error(404, "No package named " + name);
        }

        async Task<IResult> Push(HttpContext c)
        {
            var user = UserOf(c);
            if (user == null) return Error(401, "Unknown or missing token");
            var upload = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files["package"] : null;
            if (upload == null) return Error(400, "No file in the form field 'package'");

            var temp = Path.Combine(_folder, ".upload-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var file = File.Create(temp))
                    await upload.CopyToAsync(file);
                var manifest = ReadManifest(temp);
                if (manifest == null) return Error(400, "The package has no valid manifest.yml");
                var dist = Distribution.FromFilename(Path.GetFileName(upload.FileName));
                lock (_lock)
                {
                    if (_owners.TryGetValue(manifest.Name, out var owners) && !owners.Any(o => Same(o, user)))
                        return Error(403, user.Email + " is not an owner of " + manifest.Name);
                    var stored = manifest.Name + "-" + manifest.Version + "-" + dist + ".yak";
                    var entry = Find(manifest.Name, manifest.Version);
                    if (File.Exists(Path.Combine(_folder, stored)) || entry?.Version.Distributions.Any(d => d.ToString() == dist.ToString()) == true)
                        return Error(409, manifest.Name + " " + manifest.Version + " (" + dist + ") was pushed already");
                    File.Move(temp, Path.Combine(_folder, stored));
                    Register(manifest, dist, stored);
                    if (owners == null) _owners[manifest.Name] = new List<User> { user };
                    Save();
                }
                return Results.Ok();
            }
            finally
            {
                File.Delete(temp);
            }
        }

        IResult Yank(HttpContext c, string name, string number, bool yanked)
        {
            return Write(c, name, owners =>
            {
                var entry = Find(name, number);
                if (entry == null) return Error(404, "No version " + number + " of " + name);
                entry.Yanked = yanked;
                return Results.Ok();
            });
        }

        IResult AddOwner(HttpContext c, string name, string email)
        {
            return Write(c, name, owners =>
            {
                var user = _tokens.Values.FirstOrDefault(u => Same(u.Email, email));
                if (user == null) return Error(404, "No user with email " + email);
                if (!owners.Any(o => Same(o, user))) owners.Add(user);
                return Results.Ok();
            });
        }

        IResult RemoveOwner(HttpContext c, string name, string email)
        {
            return Write(c, name, owners =>
                owners.RemoveAll(o => Same(o.Email, email)) > 0 ? Results.Ok() : Error(404, email + " is not an owner of " + name));
        }

        // A write to a known package by one of its owners; the state is saved afterwards.
        IResult Write(HttpContext c, string name, Func<List<User>, IResult> write)
        {
            var user = UserOf(c);
            if (user == null) return Error(401, "Unknown or missing token");
            lock (_lock)
            {
                if (!_packages.ContainsKey(name) || !_owners.TryGetValue(name, out var owners)) return Error(404, "No package named " + name);
                if (!owners.Any(o => Same(o, user))) return Error(403, user.Email + " is not an owner of " + name);
                var result = write(owners);
                Save();
                return result;
            }
        }

        User UserOf(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            const string prefix = "token ";
            if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            return _tokens.TryGetValue(header.Substring(prefix.Length).Trim(), out var user) ? user : null;
        }

        static IResult Json(object value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");

        static IResult Error(int status, string message) =>
            Results.Text(JsonConvert.SerializeObject(new { message }), "application/json", null, status);

        static bool Same(User a, User b) => Same(a.Email, b.Email);

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // The newest visible version leads; Version is the newest release, else the newest prerelease.
        static Package ToPackage(List<Entry> entries)
        {
            var versions = entries.Where(e => !e.Yanked).Select(e => e.Version).OrderByDescending(v => v.NumberAsVersionNumber).ToList();
            if (versions.Count == 0) return null;
            var latest = versions.FirstOrDefault(v => !v.Prerelease) ?? versions[0];
            return new Package { Name = latest.Name, Description = latest.Description, Authors = latest.Authors, Url = latest.Url, Version = latest.Number, Versions = versions };
        }

        // Yanked versions too; numbers that parse compare as VersionNumber.
        Entry Find(string name, string number)
        {
            if (!_packages.TryGetValue(name, out var entries)) return null;
            var wanted = (VersionNumber)number;
            return entries.FirstOrDefault(e => wanted != null ? wanted.Equals(e.Version.NumberAsVersionNumber) : e.Version.Number == number);
        }

        void Register(Manifest manifest, Distribution dist, string stored)
        {
            if (!_packages.TryGetValue(manifest.Name, out var entries))
                _packages[manifest.Name] = entries = new List<Entry>();
            var entry = Find(manifest.Name, manifest.Version);
            if (entry == null)
            {
                var version = manifest.ToVersion();
                version.CreatedAt = version.UpdatedAt = DateTime.UtcNow;
                version.Distributions = new List<Distribution>();
                entries.Add(entry = new Entry { Version = version });
            }
            dist.Url = BaseAddress + "download/" + Uri.EscapeDataString(stored);
            dist.CreatedAt = DateTime.UtcNow;
            entry.Version.Distributions.Add(dist);
            entry.Version.Distributions.Sort();
            entry.Files.Add(Path.Combine(_folder, stored));
            _files[stored] = entry;
        }

        static Manifest ReadManifest(string path)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var entry = zip.GetEntry("manifest.yml");
                    if (entry == null) return null;
                    Manifest manifest;
                    using (var stream = entry.Open())
                        manifest = Manifest.FromStream(stream);
                    return manifest.IsValid() && _safe.IsMatch(manifest.Name) && _safe.IsMatch(manifest.Version) ? manifest : null;
                }
            }
            catch (Exception)
            {
                return null; // not a zip, or a manifest that does not parse
            }
        }

        string StatePath => Path.Combine(_folder, "state.json");

        void Save()
        {
            var yanked = _packages.Values.SelectMany(l => l).Where(e => e.Yanked).Select(e => e.Version.Name + "/" + e.Version.Number).ToList();
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(new State { Owners = _owners, Yanked = yanked }));
        }

        void Load()
        {
            lock (_lock)
            {
                foreach (var path in Directory.GetFiles(_folder, "*.yak").OrderBy(p => p, StringComparer.Ordinal))
                {
                    var file = Path.GetFileName(path);
                    var manifest = _files.ContainsKey(file) ? null : ReadManifest(path);
                    if (manifest != null)
                        Register(manifest, Distribution.FromFilename(file), file);
                }
                if (!File.Exists(StatePath)) return;
                var state = JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath));
                foreach (var pair in state.Owners ?? new Dictionary<string, List<User>>())
                    _owners[pair.Key] = pair.Value;
                foreach (var key in state.Yanked ?? new List<string>())
                {
                    var slash = key.IndexOf('/');
                    var entry = Find(key.Substring(0, slash), key.Substring(slash + 1));
                    if (entry != null) entry.Yanked = true;
                }
            }
        }
    }
}
