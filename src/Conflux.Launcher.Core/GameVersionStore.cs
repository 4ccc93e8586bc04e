/*
 * Keeps track of the active installed game version through a small JSON pointer file under the
 * game root. Reads check the pointer's size and schema and that the game executable is present.
 * Activation writes a temp file and swaps it into place. Pointer and version paths first pass a
 * reparse-point and casing check.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conflux.Launcher;

public sealed class GamePackages(GameMetadataClient metadata,GamePackageInstaller installer):IGamePackages{public Task<GameManifest?> CheckAsync(CancellationToken token)=>metadata.CheckAsync(token);public Task InstallAsync(GameManifest manifest,IProgress<GameTransferProgress> progress,CancellationToken token)=>installer.InstallAsync(manifest,progress,token);}
public sealed class GameVersionStore(InstallationLayout layout){internal string Pointer=>Path.Combine(layout.GameRoot,"active.json");
 /// <summary>
 /// Rejects names that fail validation or are longer than 255 characters before any path under
 /// versions is built.
 /// </summary>
 internal string VersionPath(string version){if(!GameMetadataJson.ValidVersion(version)||version.Length>255)throw new InvalidDataException("Invalid version directory.");var path=Path.Combine(layout.GameRoot,"versions",version);Safe(path);return path;}
 /// <summary>
 /// A missing pointer yields null. The 4096-byte cap is checked before the buffer is allocated.
 /// </summary>
 public InstalledGameVersion?ReadActive(){Safe(Pointer);if(!File.Exists(Pointer))return null;using var stream=new FileStream(Pointer,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);if(stream.Length>4096)throw new InvalidDataException("Active pointer too large.");var bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);
 // Only schema version 1 is accepted, and a version directory without Conflux.exe throws instead
 // of being returned.
 using var json=GameMetadataJson.Parse(bytes);var p=GameMetadataJson.Read<PointerRecord>(json.RootElement,LauncherJson.Default.PointerRecord,"schemaVersion","version");if(p.SchemaVersion!=1)throw new InvalidDataException("Unsupported pointer.");var path=VersionPath(p.Version);Safe(Path.Combine(path,"Conflux.exe"));if(!File.Exists(Path.Combine(path,"Conflux.exe")))throw new InvalidDataException("Active game is incomplete.");return new(p.Version,path);}
 /// <summary>
 /// VersionPath is called here only to validate the name. The temp file sits beside active.json, so
 /// the final swap stays within one directory.
 /// </summary>
 internal void Activate(string version){VersionPath(version);Safe(Pointer);var temp=Path.Combine(layout.GameRoot,"active-"+Guid.NewGuid().ToString("N")+".tmp");
  // Flush(true) forces the bytes to disk before the swap. File.Replace is needed when a pointer
  // already exists. The finally block removes a temp file left by a failed step.
  try{using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(s,new PointerRecord(1,version),LauncherJson.Default.PointerRecord);s.Flush(true);}Safe(Pointer);if(File.Exists(Pointer))File.Replace(temp,Pointer,null);else File.Move(temp,Pointer);
  }finally{if(File.Exists(temp))File.Delete(temp);}}
 internal sealed record PointerRecord([property:JsonPropertyName("schemaVersion")]int SchemaVersion,[property:JsonPropertyName("version")]string Version);
 /// <summary>
 /// Walks from the full path up to the root. It throws when an existing parent holds two
 /// case-insensitive matches or one match with different casing, so asking for versions when
 /// Versions exists fails.
 /// </summary>
 internal static void Safe(string path){
InstallationLayout.RejectReparseAncestors(path);for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current)){var parent=Path.GetDirectoryName(current);if(parent!=null&&Directory.Exists(parent)){var name=Path.GetFileName(current);var matches=Directory.EnumerateFileSystemEntries(parent).Where(p=>string.Equals(Path.GetFileName(p),name,StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();if(matches.Length>1||matches.Length==1&&!string.Equals(Path.GetFileName(matches[0]),name,StringComparison.Ordinal))throw new InvalidDataException("Conflicting destination casing.");}}}
}
