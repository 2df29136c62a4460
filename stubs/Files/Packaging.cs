// Stand-in for the IDE host: packaging helpers (publisher items, RSA signing, the project export tool).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Resources;

namespace SolbeTec.User.Packaging
{
    public class PublisherPackageItem
    {
        public string PackageID, Name, Version, Category, PublisherId;
        public PublisherPackageItem(string _id, string _name, string _version) => (PackageID, Name, Version) = (_id, _name, _version);
    }

    public class PublisherAccountItem
    {
        public string id, name;
    }

    public static class PackageSigning
    {
        public static string SignRSA_SHA1(string _pem, string _text, string _pass, out string _publicKey)
        {
            _publicKey = null;
            try
            {
                using var rsa = RSA.Create();
                if (string.IsNullOrEmpty(_pass)) rsa.ImportFromPem(_pem);
                else rsa.ImportFromEncryptedPem(_pem, _pass);
                _publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(_text), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }
            catch (Exception e)
            {
                IdeHost.Host.Log("signing failed: " + e.Message);
                return null;
            }
        }

        public static bool VerifySignature(string _text, string _signature, string _publicKey)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKey), out _);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(_text), Convert.FromBase64String(_signature), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class ProjectTool
    {
        // EXPORT SOURCE=".." DESTINATION=".." PACKAGEID=.. PACKAGEVERSION=.. PREFABASSETS="a;dep,b": writes the named resources
        // (with their dependencies) as a prefab collection archive.
        public static void Run(string _args, Action<bool> _done)
        {
            IdeHost.Host.Log("project tool: " + _args);
            bool ok;
            try
            {
                var a = Regex.Matches(_args, "(\\w+)=(\"([^\"]*)\"|\\S+)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value);
                var src = GMProject.Load(a["SOURCE"]);
                string link = a["PACKAGEID"] + "-" + a["PACKAGEVERSION"];
                string tmp = FileIO.PathCombine(IdeHost.Host.Settings.TempDirectory, "export_" + Guid.NewGuid().ToString("N"));
                var entries = a["PREFABASSETS"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(';')).ToList();
                var names = entries.SelectMany(e => e).ToHashSet();
                var res = src.Resources.Where(r => names.Contains(r.name)).ToList();
                for (int i = 0; i < res.Count; i++)
                {
                    res.AddRange(res[i].Targets().Where(t => t.project == src && !res.Contains(t)));
                }
                foreach (var r in res)
                {
                    FileIO.CopyFolder(FileIO.FolderName(r.FullPath()), FileIO.PathCombine(tmp, r.GetDirectory()));
                }
                var files = src.IncludedFiles.Where(f => names.Contains(f.name)).ToList();
                foreach (var f in files)
                {
                    Directory.CreateDirectory(FileIO.PathCombine(tmp, f.filePath));
                    File.Copy(FileIO.PathCombine(src.pathToProjectFolder, f.filePath, f.name), FileIO.PathCombine(tmp, f.filePath, f.name));
                }
                var folders = new List<GMFolder>();
                foreach (var r in res)
                {
                    for (var f = r.parent as GMFolder; f != null && !folders.Contains(f); f = f.parent as GMFolder)
                    {
                        folders.Add(f);
                    }
                }
                // Exports: each named resource with the dependencies listed after it; dependencies alone are private.
                var old = src.mPrefabMetadata?.Exports ?? new();
                var meta = new PrefabMetadata { PackageId = a["PACKAGEID"], Version = a["PACKAGEVERSION"], DisplayName = a.GetValueOrDefault("PACKAGENAME"), Author = a.GetValueOrDefault("PUBLISHERNAME"), Description = a.GetValueOrDefault("PACKAGEDESCRIPTION") };
                foreach (var r in res.Where(r => names.Contains(r.name)))
                {
                    var e = entries.FirstOrDefault(x => x[0] == r.name);
                    var o = old.FirstOrDefault(x => x.AssetName == r.name);
                    string folder = r.parent is GMFolder pf ? Path.ChangeExtension(pf.path, null).Substring("folders/".Length) : "";
                    meta.Exports.Add(new PrefabExportMetadata { AssetName = r.name, ResourceType = r.resourceType, DisplayName = o?.DisplayName ?? r.name, Description = o?.Description, FolderPath = o?.FolderPath ?? folder, ImageFileName = o?.ImageFileName ?? r.name + ".png", IsDependency = e == null, Dependencies = e?.Skip(1).ToList() ?? new() });
                }
                File.WriteAllText(FileIO.PathCombine(tmp, "prefab.json"), JsonConvert.SerializeObject(meta, Formatting.Indented));
                var yyp = new JObject { ["resourceType"] = "GMProject", ["name"] = link };
                GMProject.WriteLists(yyp, res, folders, files);
                yyp["ForcedPrefabReferences"] = new JArray();
                File.WriteAllText(FileIO.PathCombine(tmp, link + ".yyp"), yyp.ToString(Formatting.Indented));
                FileIO.DeleteFile(a["DESTINATION"]);
                ZipFile.CreateFromDirectory(tmp, a["DESTINATION"]);
                Directory.Delete(tmp, true);
                ok = true;
            }
            catch (Exception e)
            {
                IdeHost.Host.Log("project tool failed: " + e.Message);
                ok = false;
            }
            _done(ok);
        }
    }
}
