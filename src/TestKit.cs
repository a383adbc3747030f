/*
 * Sets up NLog once, in the static constructor, from a config file under the app-data folder. It
 * first copies that file from a platform-specific source when it is missing, and always on Android
 * outside Unity. It then points the logDirectory variable at a logs folder and exposes the NLog
 * logger plus a ComponentLogger wrapping it. A separate helper returns cryptographically random
 * bytes.
 */
using System;
using System.IO;
using System.Reflection;
using Norvilin.Robobase.Kit;
using NLog;
using NLog.Config;

namespace Norvilin.Robobase
{
    public class TestKit
    {
        public static NLog.Logger Nlogger { get; }

        public static IComponentLogger Logger { get; }

        public static Byte[] GenerateRandomBytes(int length)
        {
            // Length 0 gives an empty array; a negative length throws when the array is allocated.
            var buffer = new Byte[length];

            using (var rng = System.Security.Cryptography.RNGCryptoServiceProvider.Create())
            {
                rng.GetBytes(buffer);
            }

            return buffer;
        }

        static TestKit()
        {
            var configFileName = Kits.GetAppDataFullPath(Path.Combine("config", "NLog.config"));
            var needCopy = AndroidKit.IsAndroid && !UnityKit.IsUnityAndroid;
            if (!File.Exists(configFileName) || needCopy)
            {
                CopyLogConfigToAppdata();
            }

            LogManager.Configuration = new XmlLoggingConfiguration(configFileName);
            // Android branches use a lowercase logs folder; other platforms use Logs.
            if (UnityKit.IsUnityAndroid || OSKit.IsAndroid)
            {
                LogManager.Configuration.Variables["logDirectory"] =
                    Kits.GetAppDataFullPath("logs"); //nlog的dll无法直接拖进unity,所以fileName与directory方式未选择
            }
            else
            {
                LogManager.Configuration.Variables["logDirectory"] =
                    Kits.GetAppDataFullPath("Logs"); //nlog的dll无法直接拖进unity,所以fileName与directory方式未选择
            }

            Nlogger = LogManager.GetCurrentClassLogger();
            Logger = new ComponentLogger(Nlogger);
        }

        static void CopyLogConfigToAppdata()
        {
            if (UnityKit.IsUnityAndroid)
            {
                UnityKit.CopyStreamingAssetToPersistentPath(Path.Combine("config", "NLog.config"), out _, out _);
                return;
            }

            if (AndroidKit.IsAndroid)
            {
                var srFile = Path.Combine("config", "NLog.config");
                var destFile = Path.Combine("config", "NLog.config");
                var destDefaultFile = Path.Combine("config", "default", "NLog.config");
                AndroidKit.CopyApkAssetToPersistentPath(srFile, destFile, false);
                // Copies the same asset to both config and config/default, passing different final
                // flags.
                AndroidKit.CopyApkAssetToPersistentPath(srFile, destDefaultFile, true);
                return;
            }

            if (!Directory.Exists(Kits.GetAppDataFullPath("config")))
            {
                Directory.CreateDirectory(Kits.GetAppDataFullPath("config"));
            }

            // Reached only on non-Android platforms when the file is missing, since both Android
            // paths return above; so overwrite false never meets an existing file.
            File.Copy(
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "config",
                    "NLog.config"), Kits.GetAppDataFullPath(Path.Combine("config", "NLog.config")), false);
        }
    }
}
