/*
 * Static helpers for component lists, per-platform data folders, fixed-width string formatting,
 * upward file and folder searches, and guarded recursive deletion. Component lookup matches Id
 * case-insensitively and returns the first hit; GetPort builds on it and yields null when no
 * component matches. GetAppDataFullPath builds on GetNorvilinDataPath, which uses an Android
 * persistent path when either platform check succeeds. Otherwise it creates a Norvilin folder
 * under the roaming application data directory. SafeRemoveDir deletes only an existing path that
 * IsProtectedDirectory does not match exactly against root, system, user or drive-root folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Norvilin.Robobase
{
    /// <summary>
    /// 一些工具类
    /// </summary>
    public static class Kits
    {
		/// <summary>
		/// 根据组件Id查找组件
		/// 由于id可以被修改，所以要保存引用关系必须使用id以外的字段
		/// </summary>
		/// <param name="components"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static BaseComponent FindComponent(List<BaseComponent> components, string name)
        {
            // Find returns the first match or null. OrdinalIgnoreCase makes "Motor" and "motor"
            // the same Id.
            return components.Find(x => { return x.Id.Equals(name, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// 根据组件Id及端口Id查找端口
        /// 服务关系是基于Id的
        /// </summary>
        /// <param name="components"></param>
        /// <param name="componentName"></param>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static BasePort GetPort(List<BaseComponent> components, string componentName, string Id)
        {
            // The null-conditional yields null when no component has that Id; otherwise the
            // component's own GetPort does the port lookup.
            return FindComponent(components, componentName)?.GetPort(Id);
        }

		/// <summary>
		/// 批量修改组件状态
		/// </summary>
		/// <param name="components"></param>
		/// <param name="enable"></param>
		/// <param name="logger"></param>
		public static void SetEnable(List<BaseComponent> components,bool enable, IComponentLogger logger)
        {
            // The start/stop label is chosen once and reused in every log line.
            var setStr = enable ? "启动" : "停止";
            foreach (var component in components)
            {
                // Each component has its own try block, so one failing Enable setter is logged and
                // the rest are still processed. If logger is null, the failure is dropped without
                // any record.
                try
                {
                    logger?.Trace("开始组件" + setStr + " " + component.GetType().Name + "/" + component.Id);
                    component.Enable = enable;
                    logger?.Trace("组件"+setStr+"成功 " + component.GetType().Name + "/" + component.Id);
                }
                catch (Exception e)
                {
                    logger?.Trace($"组件{setStr}失败 {component.GetType().Name}/{component.Id}");
                    logger?.Error(e);
                }
            }
        }

        /// <summary>
        /// 简化的状态输出
        /// </summary>
        /// <param name="components"></param>
        /// <returns></returns>
        public static string ShortStatus(List<BaseComponent> components)
        {
            // One line per component, joined with CRLF; an empty list gives an empty string.
            return string.Join("\r\n", components.Select(x => { return x.ToStatusStringShort(); }));
        }

        /// <summary>
        /// 获取包数据目录
        /// </summary>
        /// <returns></returns>
        public static string GetNorvilinDataPath()
        {
            // Unity Android is checked before plain Android, and both take precedence over the
            // desktop folder.
            if(Kit.UnityKit.IsUnityAndroid)
            {
                return Kit.UnityKit.PersistentDataPath;
            }else if (Robobase.Kit.AndroidKit.IsAndroid)
            {
                return Robobase.Kit.AndroidKit.PersistentDataPath;
            }
            // The folder is created on demand, so callers can write into the returned path right
            // away.
            var dataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Norvilin");
            if(!System.IO.Directory.Exists(dataPath))
            {
                System.IO.Directory.CreateDirectory(dataPath);
            }
            return dataPath;
        }

        /// <summary>
        /// 获取Norvilin包下的目录位置，所有平台统一规范
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetAppDataFullPath(string fileName)
        {
            // Path.Combine returns fileName alone if it is already rooted, which bypasses the data
            // folder.
            return System.IO.Path.Combine(GetNorvilinDataPath(), fileName);
        }

		/// <summary>
		/// 拼接对齐字符串,两个字符串相轧之后与某个长度对齐
		/// </summary>
		/// <param name="str1">第一个字符串</param>
		/// <param name="str2">第二个字符串</param>
		/// <param name="totalLength">总长度，包含空格的字符串的最大长度</param>
		/// <returns>拼接及对齐后的字符串</returns>
		public static string ConcatenateAndAlignStrings(string str1, string str2, int totalLength)
		{
			// 计算两个字符串的总长度
			int totalStringLength = str1.Length + str2.Length;

			// 计算需要在两个字符串之间添加的空格数量
			int spacesNeeded = totalLength - totalStringLength;

			// 如果不需要额外的空格，或者字符串已经超出总长度限制，则直接返回拼接结果
			if (spacesNeeded < 0)
			{
				// A negative gap returns the plain concatenation; a zero gap gives the same result
				// through a zero-length space string. Example: "ab", "cd" with totalLength 6 gives
				// 2 spaces, "ab  cd"; with totalLength 3 it gives "abcd".
				return str1 + str2;
			}

			// 创建空格字符串
			string spaces = new string(' ', spacesNeeded);

			// 拼接两个字符串和中间的空格
			return str1 + spaces + str2;
		}

		/// <summary>
		/// 截取字符串，并在达到最大长度时填充中间部分
		/// </summary>
		/// <param name="input">输入的字符串</param>
		/// <param name="maxLength">最大长度</param>
		/// <returns>处理后的字符串</returns>
		public static string TruncateAndPadString(string input, int maxLength)
		{
            // Number of characters kept from the end of an over-long input.
            int nRightLength = 4;

			// 处理空字符串或null的情况
			if (input == null)
			{
				// Null comes back as null and is not padded.
				return null;
			}

			// 如果字符串长度小于等于最大长度，直接补全格式后返回
			if (input.Length <= maxLength)
			{
				// Shorter input is right-padded to exactly maxLength, for example "abc" with 6
				// gives "abc   ".
				return input.PadRight(maxLength, ' ');
			}

			// 计算需要截取的长度
			int keepLength = maxLength - nRightLength - 3; // 3是"..."的长度

			// 处理特殊情况，maxLength过小时
			if (keepLength < 0)
			{
				// keepLength is negative when maxLength is below 7. The input is then cut to its
				// first maxLength characters with no ellipsis, for example "abcdefgh" with 5 gives
				// "abcde".
				return input.Substring(0, maxLength);
			}

			// 截取字符串前部分
			string firstPart = input.Substring(0, keepLength);

			// 截取字符串后部分
			string lastPart = input.Substring(input.Length - nRightLength, nRightLength);

			// 拼接结果字符串
			string result = firstPart + "..." + lastPart;

			// The result is exactly maxLength long, because keepLength + 3 + 4 equals maxLength.
			// Example: "abcdefghijklmn" (14 characters) with 10 gives keepLength 3, so "abc" +
			// "..." + "klmn" = "abc...klmn".
			return result;
		}

        /// <summary>
        /// Robobase，Norvilin.Kit的路径，在Nuget中这两个的路径是肯定一样的
        /// </summary>
        /// <returns></returns>
        public static string GetCallerAssemblyPath()
        {
            // GetExecutingAssembly gives the assembly that contains this code, not the one that
            // called it.
            var path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return path;
        }

        /// <summary>
        /// 从目录中向上查找文件
        /// </summary>
        /// <param name="startDirectory"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static HashSet<string> ReverseFindFile(string startDirectory,string fileName)
        {
            // The set removes duplicates; its order does not follow the search order.
            var result = new HashSet<string>();

            // The start directory is searched first, then each parent up to the root.
            DirectoryInfo directoryInfo = new DirectoryInfo(startDirectory);

            while (directoryInfo != null)
            {
                // fileName is a search pattern, so wildcards such as "*.json" match many files. A
                // start directory that does not exist makes GetFiles throw on the first pass.
                foreach (var item in directoryInfo.GetFiles(fileName))
                {
                    result.Add(item.FullName);
                }
                directoryInfo = directoryInfo.Parent;
            }
            return result;
        }
        /// <summary>
        /// Same upward walk as ReverseFindFile, but it collects matching subdirectories at each
        /// level.
        /// </summary>
        public static HashSet<string> ReverseFindDir(string startDirectory, string dirName)
        {
            var result = new HashSet<string>();

            DirectoryInfo directoryInfo = new DirectoryInfo(startDirectory);

            while (directoryInfo != null)
            {
                foreach (var item in directoryInfo.GetDirectories(dirName))
                {
                    result.Add(item.FullName);
                }
                directoryInfo = directoryInfo.Parent;
            }
            return result;
        }

        /// <summary>
        /// 删除目录，并检查目录是否为黑名单目录，目录必须存在，与DirectoryInfo.Delete的状态不同，一旦目录不存在，将会发生异常
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool SafeRemoveDir(string path)
        {
            // A missing path returns false with a log entry instead of the exception
            // Directory.Delete would raise.
            if (!Directory.Exists(path))
            {
                TestKit.Logger.Error("try to remove not exits directory " + path);
                return false;
            }
            if (IsProtectedDirectory(path))
            {
                TestKit.Logger.Error("try to remove protected directory " + path);
                return false;
            }
            // Recursive delete; any exception from Directory.Delete goes to the caller.
            Directory.Delete(path, true);
            return true;
        }

        /// <summary>
        /// 是否为受保护的目录，通过计算编码计算，且保证目录存在
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsProtectedDirectory(string path)
        {
            // 定义需要保护的常用目录路径
            HashSet<string> protectedDirs = new HashSet<string>
            {
                "/",
                "/Users",
                "~/",            // 用户主目录
                "/home",         // Unix 系统中的用户主目录
                "/root",         // root 用户主目录
                "/boot",         // 引导目录
                "/bin",          // 系统级命令目录
                "/dev",          // 设备文件目录
                "/etc",          // 配置文件目录
                "/lib",          // 库文件目录
                "/media",        // 外部存储挂载点
                "/mnt",          // 临时挂载目录
                "/opt",          // 可选软件包
                "/sbin",         // 系统管理员命令目录
                "/proc",         // 系统信息目录
                "/usr",          // 用户程序目录
                "/usr/bin",      // 用户命令目录
                "/usr/sbin",     // 系统管理员命令目录
                "/usr/src",      // 源代码目录
                "/var",          // 可变数据目录
            };
            // 获取系统目录路径
            protectedDirs.Add(Environment.GetEnvironmentVariable("SystemRoot"));
            // 获取用户目录路径
            protectedDirs.Add(Environment.GetEnvironmentVariable("USERPROFILE"));
            // Both the USERPROFILE variable and the UserProfile special folder are added. Unset
            // variables add null, which the loop below skips.
            protectedDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // 获取所有磁盘根目录
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in allDrives)
            {
                // Adds every drive root, such as "C:\" or "/".
                protectedDirs.Add(drive.RootDirectory.FullName);
            }

            // 比较指定目录路径是否与受保护的目录路径相同
            DirectoryInfo checkDir = new DirectoryInfo(path);
            // Trailing separators are trimmed, so "/usr/" and "/usr" compare equal. Relative paths
            // are resolved to a full path first.
            var checkPath = checkDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var protectedDir in protectedDirs)
            {
                if (!string.IsNullOrEmpty(protectedDir))
                {
                    //受保护目录的info可能不存在，增加保护
                    try
                    {
                        DirectoryInfo protectedDirInfo = new DirectoryInfo(protectedDir);
                        // Only exact, case-insensitive equality counts, so "/usr/local" is not
                        // matched by "/usr". Trimming turns "/" into "", and both sides trim the
                        // same way, so the root still matches.
                        if (string.Equals(protectedDirInfo.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), checkPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }catch(Exception e)
                    {
                        TestKit.Logger.Error("protected dir:"+protectedDir);
                        TestKit.Logger.Error("check dir:"+path);
                        TestKit.Logger.Error(e);
                        // Any entry that cannot be resolved makes the whole check report
                        // protected, so SafeRemoveDir refuses to delete.
                        return true;
                    }
                    
                }
            }

            // No protected entry matched.
            return false;
        }
    }
}
