/*
 * Reaches Android's Java API through reflection over the loaded Mono.Android assembly, so the
 * library needs no compile-time reference to it. Every type, the application Context and each
 * derived path is resolved on first use along the chain assembly → type → Context → property, then
 * cached in a Lazy. These paths feed the asset copy. CopyAssert lists assets through
 * AssetManager.List to tell folders from files, recurses into folders, and streams files from
 * AssetManager.Open into local files. Nothing here checks IsAndroid first, so callers must do that
 * before touching any member that needs Mono.Android.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Norvilin.Robobase.Kit {
    /// <summary>
    /// Android App 工具包。
    /// </summary>
    /// <remarks>
    /// 由于 PC 需要跨平台支持 Android，而 Mono.Android 仅可在 Unity 环境中可用。<br />
    /// 故所有与 Mono.Android 交互的代码需要通过反射进行调用。<br />
    /// 详见：https://github.com/xamarin/monodroid-samples
    /// </remarks>
    public static class AndroidKit {
        /// <summary>
        /// 获取 Android 平台是否可用。
        /// </summary>
        public static bool IsAndroid => OSKit.IsAndroid;

        /// <summary>
        /// 获取 <c>Mono.Android.dll</c> 程序集。
        /// </summary>
        private static Assembly MonoAndroidAssembly => MonoAndroidAssemblyLazy.Value;

        /// <summary>
        /// First throws InvalidOperationException when no loaded assembly is named Mono.Android. A
        /// Lazy in the default thread-safety mode caches that exception, so every later access to
        /// any member built on this one rethrows it.
        /// </summary>
        private static readonly Lazy<Assembly> MonoAndroidAssemblyLazy = new Lazy<Assembly>(() =>
            AppDomain.CurrentDomain.GetAssemblies().First(x => x.GetName().Name.Equals("Mono.Android")));

        /// <summary>
        /// 获取 <c>Android.App.Application</c> 类型。
        /// </summary>
        private static Type ApplicationType => ApplicationTypeLazy.Value;

        private static readonly Lazy<Type> ApplicationTypeLazy =
            new Lazy<Type>(() => MonoAndroidAssembly.GetType("Android.App.Application"));

        /// <summary>
        /// 获取 <c>Android.Content.Context</c> 类型。
        /// </summary>
        private static Type ContextType => ContextTypeLazy.Value;

        private static readonly Lazy<Type> ContextTypeLazy =
            new Lazy<Type>(() => MonoAndroidAssembly.GetType("Android.Content.Context"));

        /// <summary>
        /// 获取 <c>Java.IO.File</c> 类型。
        /// </summary>
        private static Type FileType => FileTypeLazy.Value;

        private static readonly Lazy<Type> FileTypeLazy =
            new Lazy<Type>(() => MonoAndroidAssembly.GetType("Java.IO.File"));

        /// <summary>
        /// 获取 <c>Android.Content.Res.AssetManager</c> 类型。
        /// </summary>
        private static Type AssetManagerType => AssetManagerTypeLazy.Value;

        private static readonly Lazy<Type> AssetManagerTypeLazy =
            new Lazy<Type>(() => MonoAndroidAssembly.GetType("Android.Content.Res.AssetManager"));

        /// <summary>
        /// 获取 <c>Android.Content.Context</c> 对象。
        /// </summary>
        private static object Context => ContextLazy.Value;

        /// <summary>
        /// Application.Context is a static property, so GetValue gets a null target. If the
        /// property cannot be found, the cached Context is null.
        /// </summary>
        private static readonly Lazy<object> ContextLazy =
            new Lazy<object>(() => ApplicationType.GetProperty("Context")?.GetValue(null));

        /// <summary>
        /// 获取 <c>Context.XXX</c> 属性。
        /// </summary>
        /// <remarks>
        /// 对应 Java 调用为 <c>Context.XXX</c>。
        /// </remarks>
        /// <param name="propertyName">属性名。</param>
        /// <typeparam name="T">属性类型。</typeparam>
        /// <returns>属性。</returns>
        private static T GetContextProperty<T>(string propertyName) => (T) GetContextProperty(propertyName);

        /// <summary>
        /// 获取 <c>Context.XXX</c> 属性。
        /// </summary>
        /// <remarks>
        /// 对应 Java 调用为 <c>Context.XXX</c>。
        /// </remarks>
        /// <param name="propertyName">属性名。</param>
        /// <returns>属性。</returns>
        private static object GetContextProperty(string propertyName) => ContextType.GetProperty(propertyName)?.GetValue(Context);

        /// <summary>
        /// 获取 App 的包名。
        /// </summary>
        public static string PackageName => PackageNameLazy.Value;

        /// <summary>
        /// Read through the generic helper, whose cast lets a missing property come back as null
        /// rather than failing.
        /// </summary>
        private static readonly Lazy<string> PackageNameLazy =
            new Lazy<string>(() => GetContextProperty<string>("PackageName"));

        /// <summary>
        /// 获取 App 内部存储区的路径。
        /// </summary>
        private static string FilesDir => FilesDirLazy.Value;

        private static readonly Lazy<string> FilesDirLazy = new Lazy<string>(() => {
            // FilesDir is a Java.IO.File, not a string, so its AbsolutePath is read through the
            // Java.IO.File type in a second step. A null File gives an empty string, while a
            // missing AbsolutePath property gives null.
            object f = GetContextProperty("FilesDir");
            if (f == null) {
                return string.Empty;
            }

            return FileType.GetProperty("AbsolutePath")?.GetValue(f) as string;
        });

        /// <summary>
        /// 获取 App 内部存储区的路径。
        /// </summary>
        /// <remarks>
        /// 亦是 <see cref="FilesDir"/> 去掉末尾的 <c>/files</c> 后的目录。
        /// </remarks>
        private static string DataDir => DataDirLazy.Value;

        /// <summary>
        /// Same two-step read as FilesDir: first the DataDir File object, then its AbsolutePath.
        /// </summary>
        private static readonly Lazy<string> DataDirLazy = new Lazy<string>(() => {
            object f = GetContextProperty("DataDir");
            if (f == null) {
                return string.Empty;
            }

            return FileType.GetProperty("AbsolutePath")?.GetValue(f) as string;
        });

        /// <summary>
        /// 获取 apk 安装位置。
        /// </summary>
        private static string PackageCodePath => PackageCodePathLazy.Value;

        private static readonly Lazy<string> PackageCodePathLazy =
            new Lazy<string>(() => GetContextProperty<string>("PackageCodePath"));

        /// <summary>
        /// 获取 apk 资源包安装位置。
        /// </summary>
        private static string PackageResourcePath => PackageResourcePathLazy.Value;

        private static readonly Lazy<string> PackageResourcePathLazy =
            new Lazy<string>(() => GetContextProperty<string>("PackageResourcePath"));

        /// <summary>
        /// 获取 apk 安装位置。
        /// </summary>
        /// <remarks>
        /// <c>PackageCodePath</c> 优先于 <c>PackageResourcePath</c>。
        /// </remarks>
        public static string ApkInstallPath => ApkInstallPathLazy.Value;

        /// <summary>
        /// Falls back in order: PackageCodePath, then PackageResourcePath, then an empty string
        /// when both are null or empty.
        /// </summary>
        private static readonly Lazy<string> ApkInstallPathLazy = new Lazy<string>(() =>
            string.IsNullOrEmpty(PackageCodePath)
                ? string.IsNullOrEmpty(PackageResourcePath) ? string.Empty : PackageResourcePath
                : PackageCodePath);

        /// <summary>
        /// 获取 apk 安装目录。
        /// </summary>
        /// <remarks>
        /// 不包含末尾的单个 /。
        /// </remarks>
        public static string ApkInstallDir => ApkInstallDirLazy.Value;

        /// <summary>
        /// Strips the file name, so a path ending in /base.apk gives its parent directory with no
        /// trailing separator.
        /// </summary>
        private static readonly Lazy<string> ApkInstallDirLazy =
            new Lazy<string>(() => Path.GetDirectoryName(ApkInstallPath));

        /// <summary>
        /// 获取 App 外部存储区的路径。
        /// </summary>
        /// <remarks>
        /// 返回路径包含末尾的 <c>/files</c>。
        /// </remarks>
        private static string ExternalFilesDir => ExternalFilesDirLazy.Value;

        private static readonly Lazy<string> ExternalFilesDirLazy = new Lazy<string>(() => {
            // Invoked with an empty string as its single argument. A null result, whether the
            // method is missing or the call returns null, becomes an empty string.
            object f = ContextType.GetMethod("GetExternalFilesDir")?.Invoke(Context, new object[] {string.Empty});
            if (f == null) {
                return string.Empty;
            }

            return FileType.GetProperty("AbsolutePath")?.GetValue(f) as string;
        });

        /// <summary>
        /// 获取 App 持久化数据的目录。
        /// </summary>
        /// <remarks>
        /// 访问内部私有目录时不需要申请权限。<br />
        /// 返回目录为：<c>/storage/emulated/0/Android/data/$PackageName$/files</c>。
        /// </remarks>
        public static string PersistentDataPath => ExternalFilesDir;

        /// <summary>
        /// 获取 Asserts 目录的路径。
        /// </summary>
        public static string ApkAssertsPath => ApkAssertsPathLazy.Value;

        private static readonly Lazy<string> ApkAssertsPathLazy =
            new Lazy<string>(() => $"jar:file://{ApkInstallPath}!/assets/");
        
        /// <summary>
        /// 获取 AssetManager。
        /// </summary>
        private static object Assets => AssetsLazy.Value;

        private static readonly Lazy<object> AssetsLazy = new Lazy<object>(() => GetContextProperty("Assets"));

        /// <summary>
        /// 获取 AssetManager.List 方法。
        /// </summary>
        private static MethodInfo AssetsListMethod => AssetsListMethodLazy.Value;

        /// <summary>
        /// The parameter-type array selects the List(string) overload.
        /// </summary>
        private static readonly Lazy<MethodInfo> AssetsListMethodLazy =
            new Lazy<MethodInfo>(() => AssetManagerType.GetMethod("List", new[] {typeof(string)}));

        /// <summary>
        /// 枚举 Assets 目录下指定路径的所有资产。
        /// </summary>
        /// <param name="path">路径。</param>
        /// <returns>资产列表。</returns>
        private static string[] ListAssets(string path) {
            // Any result that is not a string[], including null, becomes an empty array, which
            // IsAssetFolder reads as not a folder.
            if (AssetsListMethod.Invoke(Assets, new object[] {path}) is string[] result) {
                return result;
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// 获取 AssetManager.Open 方法。
        /// </summary>
        private static MethodInfo AssetsOpenMethod => AssetsOpenMethodLazy.Value;

        private static readonly Lazy<MethodInfo> AssetsOpenMethodLazy =
            new Lazy<MethodInfo>(() => AssetManagerType.GetMethod("Open", new[] {typeof(string)}));

        /// <summary>
        /// 打开 Asserts 目录下指定的资产。
        /// </summary>
        /// <param name="fileName">路径。</param>
        /// <returns>资产数据流。</returns>
        public static Stream OpenAsset(string fileName) {
            // A null or non-Stream result becomes Stream.Null, so copying it writes an empty file
            // instead of failing.
            if (AssetsOpenMethod.Invoke(Assets, new object[] {fileName}) is Stream result) {
                return result;
            }

            return Stream.Null;
        }
        
        /// <summary>
        /// 判断 Assets 中指定路径是否是文件夹。
        /// </summary>
        /// <param name="assetPath">要判断的路径。</param>
        /// <returns>是否是文件夹。</returns>
        private static bool IsAssetFolder(string assetPath) {
            // A path counts as a folder only when List returns at least one entry. An empty asset
            // folder, or any path that makes List throw, is therefore handled as a file by
            // CopyAssert.
            try {
                string[] subAssetPaths = ListAssets(assetPath);
                return subAssetPaths.Length > 0;
            } catch {
                return false;
            }
        }
        
        /// <summary>
        /// 将 Assert 目录下的资源拷贝到持久化路径下。
        /// </summary>
        /// <param name="sourceRelativePathPath">只含文件名（或拓展）的源相对目录。如果拷贝文件夹，则此处传入被拷贝的文件夹名。</param>
        /// <param name="destRelativePathPath">只含文件名（或拓展）的目的相对目录。如果拷贝文件夹，则此处传入新文件夹的名字。</param>
        /// <param name="isOverwrite">是否覆盖现存的文件（如果目的位置已存在同名文件）。</param>
        public static void CopyApkAssetToPersistentPath(string sourceRelativePathPath,
            string destRelativePathPath, bool isOverwrite = true) {
            // The source stays relative to the assets root, while the destination is joined onto
            // PersistentDataPath, which is the external files directory.
            CopyAssert(sourceRelativePathPath, Path.Combine(PersistentDataPath, destRelativePathPath), isOverwrite);
        }

        /// <summary>
        /// 将 Assert 目录下的资源拷贝到其他任意位置。
        /// </summary>
        /// <param name="assetPath">源目录完整路径。如果拷贝文件夹，则此处传入被拷贝的文件夹路径。</param>
        /// <param name="destPath">目的目录完整路径。如果拷贝文件夹，则此处传入新文件夹的路径。</param>
        /// <param name="isOverwrite">
        /// 是否覆盖现存的文件（如果目的位置已存在同名文件）。
        /// 若未覆盖，则仅会拷贝新的文件，而不会更改已有的文件。
        /// </param>
        public static void CopyAssert(string assetPath, string destPath, bool isOverwrite = true) {
            //如果是文件夹，则递归遍历并拷贝
            if (IsAssetFolder(assetPath)) {
                // Each listed entry is a bare name, so it is joined onto both the asset path and
                // the destination path before recursing one level deeper.
                string[] subAssetPaths = ListAssets(assetPath);
                foreach (var subAssetName in subAssetPaths) {
                    // 路径分隔符在 Windows 上的结果是 '\'，但是其他平台上是 '/'。
                    // 而 Asserts 路径只会使用 '/' 作为分隔符。
                    CopyAssert(Path.Combine(assetPath, subAssetName), Path.Combine(destPath, subAssetName), isOverwrite);
                }

                // Folders return here, so the file-copy branch below never runs for them.
                return;
            }

            //如果是文件，则将文件拷贝过去。

            //如果目的文件不存在，则 isOverwrite 无论如何为 true
            bool isTrueOverwrite = isOverwrite;
            // A missing destination gets its parent directories created and forces the copy, so
            // isOverwrite only matters for files that already exist.
            if (!File.Exists(destPath)) {
                string dir = Path.GetDirectoryName(destPath);
                if (dir != null) {
                    Directory.CreateDirectory(dir);
                }

                isTrueOverwrite = true;
            }

            // 若在无覆盖模式下，文件已存在，则直接跳过拷贝。
            if (!isTrueOverwrite) {
                return;
            }

            // The asset stream is opened before File.Create, so an exception from Open leaves an
            // existing destination untouched. Once both streams are open, File.Create truncates
            // the old contents and CopyTo streams the asset in. Both streams are disposed even if
            // the copy throws.
            using (Stream inputStream = OpenAsset(assetPath))
            using (FileStream fileStream = File.Create(destPath)) {
                inputStream.CopyTo(fileStream);
            }
        }

        /// <summary>
        /// Reading each property forces its Lazy. On a host without a loaded Mono.Android this
        /// throws at PackageName, right after printing IsAndroid. IsAndroid itself is recomputed
        /// from the file system on every read.
        /// </summary>
        public static void PrintDebugInfo() {
            Console.WriteLine("======== AndroidDebugInfo-Begin ========");
            Console.WriteLine($"IsAndroid:{IsAndroid}");
            Console.WriteLine($"PackageName:{PackageName}");
            Console.WriteLine($"PackageCodePath:{PackageCodePath}");
            Console.WriteLine($"PackageResourcePath:{PackageResourcePath}");
            Console.WriteLine($"ApkInstallPath:{ApkInstallPath}");
            Console.WriteLine($"ApkInstallDir:{ApkInstallDir}");
            Console.WriteLine($"DataDir:{DataDir}");
            Console.WriteLine($"FilesDir:{FilesDir}");
            Console.WriteLine($"ExternalFilesDir:{ExternalFilesDir}");
            Console.WriteLine($"PersistentDataPath:{PersistentDataPath}");
            Console.WriteLine($"ApkAssertsPath:{ApkAssertsPath}");
            Console.WriteLine($"ConfigAssertsPath:{Path.Combine(ApkAssertsPath, "config", "NLog.config")}");
            Console.WriteLine("======== AndroidDebugInfo-End   ========");
        }
    }
}
