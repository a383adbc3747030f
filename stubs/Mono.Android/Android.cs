// Plain stand-in for Xamarin's Mono.Android assembly, which only runs inside an Android app: an
// installed app laid out under one folder (root/base.apk, root/files, root/external/files and its
// assets in root/assets), as far as AndroidKit reads it by reflection.
namespace Android.App
{
    public static class Application
    {
        /// <summary>
        /// Settable here so that a test can supply the context; in Xamarin this static property is
        /// read-only and comes from the running app.
        /// </summary>
        public static Android.Content.Context Context { get; set; }
    }
}

namespace Android.Content
{
    public class Context
    {
        private readonly string _root;

        public Context(string packageName, string root)
        {
            PackageName = packageName;
            _root = root;
        }

        public string PackageName { get; }

        public Java.IO.File FilesDir => new Java.IO.File(System.IO.Path.Combine(_root, "files"));

        public Java.IO.File DataDir => new Java.IO.File(_root);

        public string PackageCodePath => System.IO.Path.Combine(_root, "base.apk");

        public string PackageResourcePath => PackageCodePath;

        public Res.AssetManager Assets => new Res.AssetManager(System.IO.Path.Combine(_root, "assets"));

        public Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(System.IO.Path.Combine(_root, "external", "files", type ?? string.Empty));
    }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        private readonly string _root;

        public AssetManager(string root)
        {
            _root = root;
        }

        public string[] List(string path)
        {
            var dir = System.IO.Path.Combine(_root, path);
            if (!System.IO.Directory.Exists(dir)) return new string[0];
            return System.Array.ConvertAll(System.IO.Directory.GetFileSystemEntries(dir), System.IO.Path.GetFileName);
        }

        public System.IO.Stream Open(string fileName) => System.IO.File.OpenRead(System.IO.Path.Combine(_root, fileName));
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}
