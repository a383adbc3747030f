/*
 * Describes a plugin package (name, version, asset bundle and the native and Unity dependency
 * lists) and stores it as a binary-serialized file. Load rebuilds the record and sets PluginPath
 * to the folder holding that file, which LoadNativeAssembly then uses to find the DLL under the
 * Native subfolder. Compress zips a plugin folder into a sibling archive, and UnCompress unpacks
 * an archive beside itself. File and zip failures are logged and reported as false or null.
 */
using Norvilin.Robobase.Protocol; using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Reflection;
namespace Norvilin.Robobase.Plugin { [Serializable] public class PluginInfo { public static string NativeDirName="Native"; public static string UnityDirName="Unity"; public string PluginName; public string Version; public string AssetBundle; public List<string> NativeDepends; public List<string> UnityDepends;
/// <summary>
/// Not serialized; only Load fills it, from the file's location, so LoadNativeAssembly needs an
/// instance that came from Load or has this set by hand.
/// </summary>
[NonSerialized] public string PluginPath;
public PluginInfo(){ NativeDepends=new List<string>(); UnityDepends=new List<string>(); }
public static bool Save(PluginInfo pluginInfo,string fileName){ var data=Serializer.BinrarySerializeObject(pluginInfo); try{ File.WriteAllBytes(fileName,data); } catch(Exception e){ TestKit.Nlogger.Error(e); return false; } return true; }
public static PluginInfo Load(string fileName){ try{ var data=File.ReadAllBytes(fileName); var pluginInfo=Serializer.BinraryDeserializeObject<PluginInfo>(data); pluginInfo.PluginPath=Path.GetDirectoryName(fileName); return pluginInfo; } catch(Exception e){ TestKit.Nlogger.Error(e); return null; } }
/// <summary>
/// For example, PluginName "Arm" with PluginPath "/p" loads "/p/Native/ArmNative.dll".
/// </summary>
public Assembly LoadNativeAssembly(){ return Assembly.LoadFrom(Path.Combine(PluginPath,NativeDirName,GetNativeDllFileName(PluginName))); }
public static string GetNativeDllFileName(string pluginName)=>pluginName+"Native.dll";
public static string GetUnityDllFileName(string pluginName)=>pluginName+"Unity.dll";
/// <summary>
/// For "/plugins/Arm" the target is "/plugins/Arm.zip". An existing zip is deleted first because
/// CreateFromDirectory fails if the target exists, and includeBaseDirectory true makes entries
/// start with "Arm/".
/// </summary>
public static bool Compress(string pluginDir){ try{ var directoryInfo=new DirectoryInfo(pluginDir); var targetFile=Path.Combine(directoryInfo.Parent.FullName,directoryInfo.Name+".zip"); if(File.Exists(targetFile)) File.Delete(targetFile); ZipFile.CreateFromDirectory(pluginDir,targetFile,CompressionLevel.Optimal,true); } catch(Exception e){ TestKit.Nlogger.Error(e); return false; } return true; }
/// <summary>
/// Extracts into the zip's own folder, so an archive made by Compress recreates the plugin folder
/// beside it.
/// </summary>
public static bool UnCompress(string zipfile){ try{ ZipFile.ExtractToDirectory(zipfile,Path.GetDirectoryName(zipfile)); } catch(Exception e){ TestKit.Nlogger.Error(e); return false; } return true; }
} }
