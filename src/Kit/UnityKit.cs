/*
 * Reads UnityEngine's Application and networking types by assembly-qualified name through
 * Type.GetType, which returns null outside Unity instead of throwing, so the same build runs on a
 * plain .NET host. Each type and path is resolved once and cached in a Lazy. When UnityEngine is
 * absent, IsUnity and the path properties report false or null. CopyStreamingAssetToPersistentPath
 * drives a UnityWebRequest with a DownloadHandlerFile and waits on it, so a file is copied out of
 * StreamingAssets synchronously.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Norvilin.Robobase.Kit {
    /// <summary>
    /// Unity 环境工具包。
    /// </summary>
    /// <remarks>
    /// 由于 PC 需要跨平台支持 Unity，而 UnityEngine.dll 仅可在 Unity 环境中可用。<br />
    /// 故所有与 UnityEngine.dll 交互的代码需要通过反射进行调用。<br />
    /// Unity 平台抽象参考：<br />
    /// https://docs.unity3d.com/ScriptReference/Application-platform.html
    /// </remarks>
    /// <example>
    /// 如果有额外需要反射获取 Unity 属性的操作，可参照如下形式进行实现：
    /// 1. 属性访问：<br />
    /// ``` cs
    /// public static class Kit {
    ///     private static string Info {
    ///         get {
    ///             return (string) ApplicationType.GetProperty("Info")?.GetValue(null, null);
    ///         }
    ///     }
    /// }
    /// ```
    /// 2. 数组操作：<br />
    /// ``` cs
    /// public static class Kit {
    ///     private static short[] Info {
    ///         get {
    ///             return (short[]) ApplicationType.GetProperty("Info")?.GetValue(null, null);
    ///         }
    ///     }
    /// }
    /// ```
    /// </example>
    public static class UnityKit {
        /// <summary>
        /// 判断当前运行时环境是否是 Unity。
        /// </summary>
        /// <returns>是否是 Unity 环境。</returns>
        public static bool IsUnity => IsUnityLazy.Value;

        /// <summary>
        /// 获取 `UnityEngine.Application` 类型。
        /// </summary>
        private static Type ApplicationType => ApplicationTypeLazy.Value;

        /// <summary>
        /// Declared before ApplicationTypeLazy, which works because static initializers only build
        /// the Lazy. Its factory runs on first read, by which time ApplicationTypeLazy already
        /// exists.
        /// </summary>
        private static readonly Lazy<bool> IsUnityLazy = new Lazy<bool>(() => ApplicationType != null);

        private static readonly Lazy<Type> ApplicationTypeLazy =
            new Lazy<Type>(() => Type.GetType("UnityEngine.Application, UnityEngine"));

        /// <summary>
        /// 获取 `UnityEngine.Networking.UnityWebRequest` 类型。
        /// </summary>
        private static Type UnityWebRequestType => UnityWebRequestTypeLazy.Value;

        private static readonly Lazy<Type> UnityWebRequestTypeLazy =
            new Lazy<Type>(() => Type.GetType("UnityEngine.Networking.UnityWebRequest, UnityEngine"));

        /// <summary>
        /// 获取 `UnityEngine.Networking.DownloadHandlerFile` 类型。
        /// </summary>
        private static Type DownloadHandlerFileType => DownloadHandlerFileTypeLazy.Value;

        private static readonly Lazy<Type> DownloadHandlerFileTypeLazy =
            new Lazy<Type>(() => Type.GetType("UnityEngine.Networking.DownloadHandlerFile, UnityEngine"));

        /// <summary>
        /// 获取 `UnityEngine.Networking.UnityWebRequestAsyncOperation` 类型。
        /// </summary>
        private static Type UnityWebRequestAsyncOperationType => UnityWebRequestAsyncOperationTypeLazy.Value;

        private static readonly Lazy<Type> UnityWebRequestAsyncOperationTypeLazy =
            new Lazy<Type>(() => Type.GetType("UnityEngine.Networking.UnityWebRequestAsyncOperation, UnityEngine"));

        /// <summary>
        /// 获取 `UnityEngine.Networking.UnityWebRequest.Result` 类型。
        /// </summary>
        private static Type ResultType => ResultTypeLazy.Value;

        /// <summary>
        /// Result is an enum nested in UnityWebRequest, and the null-conditional keeps this null
        /// when UnityWebRequest itself is missing.
        /// </summary>
        private static readonly Lazy<Type> ResultTypeLazy = new Lazy<Type>(() => UnityWebRequestType?.GetNestedType("Result"));

        /// <summary>
        /// 获取当前环境是否是 Unity Android 平台。
        /// </summary>
        public static bool IsUnityAndroid => IsUnityAndroidLazy.Value;

        /// <summary>
        /// IsUnity short-circuits, so IsPlatform is reached only inside Unity.
        /// </summary>
        private static readonly Lazy<bool> IsUnityAndroidLazy = new Lazy<bool>(() => IsUnity && IsPlatform("Android"));

        /// <summary>
        /// 获取应用数据目录路径。
        /// </summary>
        /// <returns>应用数据目录路径。</returns>
        public static string AppDataPath => AppDataPathLazy.Value;

        private static readonly Lazy<string> AppDataPathLazy = new Lazy<string>(() => GetAppPath("dataPath"));

        /// <summary>
        /// 获取应用的 StreamingAssets 目录路径。
        /// </summary>
        public static string StreamingAssetsPath => StreamingAssetsPathLazy.Value;

        private static readonly Lazy<string> StreamingAssetsPathLazy =
            new Lazy<string>(() => GetAppPath("streamingAssetsPath"));

        /// <summary>
        /// 获取应用的持久化数据目录路径。
        /// </summary>
        /// <remarks>
        /// 通常情况下会返回 Android: /storage/emulated/0/Android/data/$PackageName$/files 。
        /// </remarks>
        public static string PersistentDataPath => PersistentDataPathLazy.Value;

        private static readonly Lazy<string> PersistentDataPathLazy =
            new Lazy<string>(() => GetAppPath("persistentDataPath"));

        /// <summary>
        /// 将 StreamingAssets 目录下的资源拷贝到持久化路径下。
        /// </summary>
        /// <param name="fileRelativePath">相对文件路径。</param>
        /// <param name="sourceFile">拷贝的源文件路径。</param>
        /// <param name="destFile">拷贝的目的文件路径。</param>
        /// <returns>拷贝是否成功。</returns>
        public static bool CopyStreamingAssetToPersistentPath(string fileRelativePath, out string sourceFile, out string destFile) {
            // The out parameters are assigned before any check, so callers receive both paths even
            // when the method returns false.
            sourceFile = StreamingAssetsPath == null ? null : Path.Combine(StreamingAssetsPath, fileRelativePath);
            destFile = PersistentDataPath == null ? null : Path.Combine(PersistentDataPath, fileRelativePath);

            // 如果获取不到 UnityWebRequest 类型，则说明当前没有 UnityWebRequest 模块，无法进行拷贝操作
            if (UnityWebRequestType == null) {
                return false;
            }

            // 如果获取不到 DownloadHandlerFile 类型，则无法进行拷贝操作
            if (DownloadHandlerFileType == null) {
                return false;
            }

            // 如果获取不到 UnityWebRequestAsyncOperation 类型，则无法进行拷贝操作
            if (UnityWebRequestAsyncOperationType == null) {
                return false;
            }

            // 如果获取不到 Result 类型，则无法进行拷贝操作
            if (ResultType == null) {
                return false;
            }

            // Builds UnityWebRequest(sourceFile) and DownloadHandlerFile(destFile) through their
            // one-string constructors. The handler is then attached, so the response body is
            // written straight to destFile.
            object sourceUwr = Activator.CreateInstance(UnityWebRequestType, sourceFile);
            object destDhf = Activator.CreateInstance(DownloadHandlerFileType, destFile);
            UnityWebRequestType.GetProperty("downloadHandler")?.SetValue(sourceUwr, destDhf);
            object operation = UnityWebRequestType.GetMethod("SendWebRequest")?.Invoke(sourceUwr, null);
            // SpinWait.SpinUntil blocks the calling thread, with no timeout, until the operation's
            // isDone is true, which turns the request into a synchronous copy.
            SpinWait.SpinUntil(() => {
                PropertyInfo isDonePropertyInfo = UnityWebRequestAsyncOperationType.GetProperty("isDone");
                if (isDonePropertyInfo == null) {
                    return false;
                }

                return (bool) isDonePropertyInfo.GetValue(operation);
            });
            // Only a result equal to Result.Success returns true. Any other value, or a missing
            // result property, returns false.
            object uwrResult = UnityWebRequestType.GetProperty("result")?.GetValue(sourceUwr);
            (destDhf as IDisposable)?.Dispose();
            (sourceUwr as IDisposable)?.Dispose();
            return uwrResult != null && uwrResult.Equals(Enum.Parse(ResultType, "Success"));
        }

        /// <summary>
        /// Reads a static string property of UnityEngine.Application. It gives null when Unity or
        /// the property is absent, and that null flows into AppDataPath, StreamingAssetsPath and
        /// PersistentDataPath.
        /// </summary>
        private static string GetAppPath(string propertyName) {
            if (ApplicationType == null) {
                return null;
            }

            PropertyInfo propertyInfo = ApplicationType.GetProperty(propertyName);
            if (propertyInfo == null) {
                return null;
            }

            return (string) propertyInfo.GetValue(null, null);
        }

        /// <summary>
        /// Compares Application.platform with the RuntimePlatform member named by platform. Each
        /// missing piece returns false, while a name that is not a member makes Enum.Parse throw
        /// ArgumentException.
        /// </summary>
        private static bool IsPlatform(string platform) {
            if (ApplicationType == null) {
                return false;
            }

            PropertyInfo propertyInfo = ApplicationType.GetProperty("platform");
            if (propertyInfo == null) {
                return false;
            }

            object platformValue = propertyInfo.GetValue(null, null);
            if (platformValue == null) {
                return false;
            }

            Type runtimePlatformType = Type.GetType("UnityEngine.RuntimePlatform, UnityEngine");
            if (runtimePlatformType == null) {
                return false;
            }

            object compareValue = Enum.Parse(runtimePlatformType, platform);
            return platformValue.Equals(compareValue);
        }
    }
}
