/*
 * Identifies the host operating system in three ways: Environment.OSVersion.Platform, probing
 * marker files and directories, and the ID line of /etc/os-release. Nothing is cached, so every
 * property re-reads the file system on each access. GetOSName checks from most to least specific.
 * ExecuteCommand runs an external program and returns its trimmed standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Norvilin.Robobase.Kit {
    /// <summary>
    /// 操作系统工具包。
    /// </summary>
    public static class OSKit {
        /// <summary>
        /// 获取是否是 Win32 系列的操作系统。
        /// </summary>
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// 获取是否是类 Unix 系列的操作系统。
        /// 包含的操作系统有：
        /// macOS
        /// Android
        /// Ubuntu
        /// Debian
        /// RHEL (Red Hat Enterprise Linux)
        /// CentOS
        /// Fedora
        /// 可以参考 Unity 中的平台抽象来确定操作系统的类型：
        /// https://docs.unity3d.com/ScriptReference/RuntimePlatform.html
        /// </summary>
        public static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// 获取是否是 macOS。
        /// </summary>
        public static bool IsMacOS => IsUnix && File.Exists("/System/Library/CoreServices/SystemVersion.plist");

        /// <summary>
        /// 获取是否是 Linux。
        /// </summary>
        public static bool IsLinux => IsUnix && !IsMacOS && File.Exists("/proc/version");

        /// <summary>
        /// 获取是否是 Deepin。
        /// </summary>
        public static bool IsDeepin => IsLinux && CheckLinuxDistro("deepin");

        /// <summary>
        /// 获取是否是 Ubuntu。
        /// </summary>
        public static bool IsUbuntu => IsLinux && CheckLinuxDistro("ubuntu");

        /// <summary>
        /// 获取是否是 Debian。
        /// </summary>
        public static bool IsDebian => IsLinux && CheckLinuxDistro("debian");

        /// <summary>
        /// 获取是否是 Fedora。
        /// </summary>
        public static bool IsFedora => IsLinux && CheckLinuxDistro("fedora");

        /// <summary>
        /// 获取是否是 CentOS。
        /// </summary>
        public static bool IsCentOS => IsLinux && CheckLinuxDistro("centos");

        /// <summary>
        /// 获取是否是 ArchLinux。
        /// </summary>
        public static bool IsArchLinux => IsLinux && CheckLinuxDistro("arch");

        /// <summary>
        /// 获取是否是 RHEL。
        /// </summary>
        public static bool IsRHEL => IsLinux && CheckLinuxDistro("rhel");

        /// <summary>
        /// 获取是否是 Android 系统。
        /// </summary>
        public static bool IsAndroid => Directory.Exists("/storage/emulated/0/Android");

        /// <summary>
        /// 获取是否是 iOS 系统。
        /// </summary>
        public static bool IsiOS => Environment.OSVersion.Platform == PlatformID.MacOSX;

        /// <summary>
        /// 获取操作系统名字。
        /// </summary>
        /// <returns>操作系统的名字。</returns>
        public static string GetOSName() {
            // Order matters and the first match wins. Specific distributions are tried before
            // generic Linux and Unix, and Android is tried only after every distribution check has
            // failed.
            if (IsWindows) {
                return "Windows";
            }

            if (IsMacOS) {
                return "macOS";
            }

            if (IsUbuntu) {
                return "Ubuntu";
            }

            if (IsDebian) {
                return "Debian";
            }

            if (IsDeepin) {
                return "Deepin";
            }

            if (IsFedora) {
                return "Fedora";
            }

            if (IsCentOS) {
                return "CentOS";
            }

            if (IsArchLinux) {
                return "Arch Linux";
            }

            if (IsRHEL) {
                return "Red Hat Enterprise Linux";
            }

            if (IsAndroid) {
                return "Android";
            }

            if (IsiOS) {
                return "iOS";
            }

            if (IsLinux) {
                return "Linux";
            }

            if (IsUnix) {
                return "Unix";
            }

            return "Unknown";
        }

        /// <summary>
        /// Reads /etc/os-release again on every call. A line matches when it starts with ID= in any
        /// case and contains distroId as a case-sensitive substring. So ID=debian matches "debian",
        /// while ID_LIKE=debian does not start with ID= and is ignored. Because the test is a
        /// substring, "arch" matches any ID that contains those letters.
        /// </summary>
        private static bool CheckLinuxDistro(string distroId) {
            // 检查 /etc/os-release 文件内容中的 ID 条目
            if (!File.Exists("/etc/os-release")) {
                return false;
            }

            string[] lines = File.ReadAllLines("/etc/os-release");
            return lines.Any(line => line.StartsWith("ID=", StringComparison.OrdinalIgnoreCase) &&
                                     line.Contains(distroId));
        }

        public static string ExecuteCommand(string command, string arguments) {
            try {
                // UseShellExecute must be false for RedirectStandardOutput to work, and
                // CreateNoWindow keeps a console window from opening on Windows.
                using (Process process = new Process {
                    StartInfo = new ProcessStartInfo {
                        FileName = command, Arguments = arguments, RedirectStandardOutput = true,
                        UseShellExecute = false, CreateNoWindow = true,
                    },
                }) {
                    process.Start();
                    // Standard output is read to the end before WaitForExit, so a child that fills
                    // the pipe buffer cannot block waiting for a reader. Standard error is not
                    // redirected.
                    string output = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    return output;
                }
            } catch {
                // Any failure, such as a missing executable, gives an empty string, which callers
                // cannot tell apart from a command that printed nothing.
                return string.Empty;
            }
        }
    }
}
