/*
 * Stores secrets in the macOS Keychain through native calls, and on Windows keeps system
 * credentials for Git remotes in step with a JSON registry that maps each server endpoint to its
 * remote URLs. Each MacSecret method looks the item up first, then reads, adds, modifies or
 * deletes it, and frees the returned data and item reference in finally blocks.
 * NativeGitCredentials reloads and validates the registry on every call. Refresh rewrites one
 * credential per recorded remote. Forget deletes those credentials, drops the endpoint and saves
 * the registry.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;
internal static class MacSecret
{
 private const string Security="/System/Library/Frameworks/Security.framework/Security";
 [DllImport(Security,EntryPoint="SecKeychainFindGenericPassword")] private static extern int SecKeychainFindGenericPassword(IntPtr keychain,uint serviceLength,[MarshalAs(UnmanagedType.LPUTF8Str)]string service,uint accountLength,[MarshalAs(UnmanagedType.LPUTF8Str)]string account,out uint passwordLength,out IntPtr password,out IntPtr item);
 [DllImport(Security,EntryPoint="SecKeychainAddGenericPassword")] private static extern int SecKeychainAddGenericPassword(IntPtr keychain,uint serviceLength,[MarshalAs(UnmanagedType.LPUTF8Str)]string service,uint accountLength,[MarshalAs(UnmanagedType.LPUTF8Str)]string account,uint passwordLength,byte[] password,out IntPtr item);
 [DllImport(Security,EntryPoint="SecKeychainItemModifyAttributesAndData")] private static extern int SecKeychainItemModifyAttributesAndData(IntPtr item,IntPtr attributes,uint length,byte[] data);
 [DllImport(Security,EntryPoint="SecKeychainItemDelete")] private static extern int SecKeychainItemDelete(IntPtr item);
 [DllImport(Security,EntryPoint="SecKeychainItemFreeContent")] private static extern int SecKeychainItemFreeContent(IntPtr attributes,IntPtr data);
 [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",EntryPoint="CFRelease")] private static extern void CFRelease(IntPtr item);
 /// <summary>
 /// Lengths are UTF-8 byte counts rather than character counts, to match the UTF-8 marshalled
 /// strings; "café" has 4 characters but 5 bytes.
 /// </summary>
 private static int Find(string service,string account,out uint length,out IntPtr data,out IntPtr item)=>SecKeychainFindGenericPassword(IntPtr.Zero,(uint)System.Text.Encoding.UTF8.GetByteCount(service),service,(uint)System.Text.Encoding.UTF8.GetByteCount(account),account,out length,out data,out item);
 /// <summary>
 /// Every nonzero status becomes the same PluginException, so callers cannot tell one failure from
 /// another.
 /// </summary>
 private static void Check(int status){ if(status!=0) throw new PluginException("macOS Keychain is unavailable. Use a session-only connection."); }
 /// <summary>
 /// A -25300 lookup status returns an empty string, so a missing item and an empty stored secret
 /// look alike. The buffer is freed only after the string is copied out.
 /// </summary>
 public static string Get(string service,string account){ int status=Find(service,account,out var length,out var data,out var item); if(status==-25300)return ""; Check(status); try{return Marshal.PtrToStringUTF8(data,(int)length)??"";}finally{SecKeychainItemFreeContent(IntPtr.Zero,data);CFRelease(item);} }
 /// <summary>
 /// On -25300 a new item is added and its reference released at once. Otherwise the found item's
 /// data is replaced in place, so there is still one item per service and account.
 /// </summary>
 public static void Set(string service,string account,string secret){ var bytes=System.Text.Encoding.UTF8.GetBytes(secret); int status=Find(service,account,out _,out var data,out var item); if(status==-25300){Check(SecKeychainAddGenericPassword(IntPtr.Zero,(uint)System.Text.Encoding.UTF8.GetByteCount(service),service,(uint)System.Text.Encoding.UTF8.GetByteCount(account),account,(uint)bytes.Length,bytes,out item));if(item!=IntPtr.Zero)CFRelease(item);return;}Check(status);try{Check(SecKeychainItemModifyAttributesAndData(item,IntPtr.Zero,(uint)bytes.Length,bytes));}finally{SecKeychainItemFreeContent(IntPtr.Zero,data);CFRelease(item);} }
 /// <summary>
 /// A lookup status of -25300 returns quietly, so deleting an absent item is not an error.
 /// </summary>
 public static void Delete(string service,string account){ int status=Find(service,account,out _,out var data,out var item); if(status==-25300)return;Check(status);try{Check(SecKeychainItemDelete(item));}finally{SecKeychainItemFreeContent(IntPtr.Zero,data);CFRelease(item);} }
}
public sealed partial class NativeGitCredentials
{
    private readonly string _registry;
    /// <summary>
    /// The registry path is fixed at construction; a given directory replaces the settings
    /// directory.
    /// </summary>
    public NativeGitCredentials(string?directory=null)=>_registry=Path.Combine(directory??Settings.DirectoryPath,"native-git.json");
    private Dictionary<string,List<string>> Load(){
        if(!File.Exists(_registry))return new();
        try{
            // A file holding JSON null counts as unreadable. A single invalid remote also rejects
            // the whole registry.
            var records=JsonSerializer.Deserialize<Dictionary<string,List<string>>>(File.ReadAllText(_registry))??throw new JsonException();
            foreach(var record in records)foreach(var remote in record.Value)Validate(record.Key,remote);
            return records;
        }catch(JsonException){throw new PluginException("Cannot read native-git.json credential records.");}
    }
    private static void Validate(string endpoint,string remote){
        var prefix=ServerUrl.Normalize(endpoint,true)+"/git/";
        if(!remote.StartsWith(prefix,StringComparison.Ordinal)||!remote.EndsWith(".git",StringComparison.Ordinal)||!Guid.TryParseExact(remote[prefix.Length..^4],"N",out _))
            throw new PluginException("The Git remote does not belong to the connected server.");
    }
    public void Refresh(string endpoint,string key){
        if(!OperatingSystem.IsWindows())return;
        // An endpoint with no records refreshes nothing. Each remote gets its own system
        // credential, named by its URL with ":torlavo" appended.
        foreach(var url in Load().GetValueOrDefault(endpoint)??new())
            WindowsSecret.Write(url+":torlavo","",System.Text.Encoding.UTF8.GetBytes(key));
    }
    public void Forget(string endpoint){
        if(!OperatingSystem.IsWindows())return;
        var records=Load();
        foreach(var url in records.GetValueOrDefault(endpoint)??new())WindowsSecret.Delete(url+":torlavo");
        // The registry is rewritten even when the endpoint had no records.
        records.Remove(endpoint);Files.WriteJson(_registry,records);
    }
}
