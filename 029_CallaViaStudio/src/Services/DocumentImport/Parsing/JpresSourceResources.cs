/*
 * Records an imported JPRES presentation as a hidden scene element and reads it back later.
 * CaptureAsync stores the presentation's top-level JSON on the element when it is small enough.
 * Otherwise, or when the source has resources, it uploads the whole source stream through the sink
 * and records the archive path. Resolve swaps that recorded path for a locally extracted one.
 * ReadPresentationAsync and Files reopen the archive through ResolveOwnedPath, which keeps every
 * opened file under the project's resource directory.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
namespace CallaVia.Studio.Services.DocumentImport.Parsing;
internal static class JpresSourceResources
{
    /// <summary>
    /// Element type that Envelopes uses to find these records among a project's scene elements.
    /// </summary>
    internal const string EnvelopeType="jpres.resources";
    /// <summary>
    /// Property key that holds the inline presentation JSON; ReadPresentationAsync checks for it
    /// before falling back to the archive.
    /// </summary>
    internal const string PresentationKey="jpresSourcePresentation";
    /// <summary>
    /// 2 GiB, the limit for an archive file's length and for the total uncompressed size of its
    /// entries.
    /// </summary>
    private const long MaximumBytes=2147483648L;
    /// <summary>
    /// Inlining allows about 1 MiB of JSON divided by the slide count, so 4 slides allow 262144
    /// characters. The upload rewinds the source to 0 and restores its position afterwards, even
    /// when the upload fails. Both properties can be set when the source is small but has
    /// resources.
    /// </summary>
    internal static async Task<SceneElementDto> CaptureAsync(System.Text.Json.JsonElement root,Stream source,bool hasResources,int slideCount,Guid organizationId,IImportImageSink sink,CancellationToken ct){var node=JsonNode.Parse(root.GetRawText())!.AsObject();foreach(var key in new[]{"Slides","$type","Uid","Version","Name","TeleprompterText","PerSlideTeleprompter","IsChanged"})node.Remove(key);bool inline=node.ToJsonString().Length<=1048576/Math.Max(1,slideCount);bool retain=hasResources||!inline;var archive=$"import/{organizationId}/{Guid.NewGuid():N}.jpres";if(retain){var pos=source.Position;try{source.Position=0;await sink.UploadObjectAsync(archive,source,"application/octet-stream",ct);}finally{source.Position=pos;}}var props=new Dictionary<string,object>();if(inline)props[PresentationKey]=System.Text.Json.JsonSerializer.SerializeToElement(node);if(retain)props["jpresSourceArchivePath"]=archive;return new SceneElementDto{Id=Guid.NewGuid().ToString("N"),Type=EnvelopeType,X=0,Y=0,Width=0,Height=0,ZIndex=0,Rotation=0,ResourceKeys=retain?["jpresSourceArchivePath"]:[],IsVisible=false,Properties=props};}
    /// <summary>
    /// Each key named in ResourceKeys must hold a string that the sink has extracted. Any failure
    /// throws rather than leaving a stale path.
    /// </summary>
    internal static SceneElementDto Resolve(SceneElementDto element,FolderImageSink sink){foreach(var key in element.ResourceKeys ?? []){if(!ResourcePropertyPath.TryReadString(element.Properties,key,out var r))throw new InvalidDataException("JPRES source resource reference is malformed.");var target=sink.TryGetPath(r)??throw new InvalidDataException("JPRES source resource was not extracted.");if(!ResourcePropertyPath.TryRewriteString(element.Properties,key,target))throw new InvalidDataException("JPRES source resource cannot be resolved.");}return element;}
    internal static IEnumerable<SceneElementDto> Envelopes(Project project)=>project.Scenes.SelectMany(scene=>scene.ToDto().Elements).Where(element=>element.Type==EnvelopeType);
    /// <summary>
    /// Only the first envelope is read, and an inline copy wins over the archive. An archive
    /// manifest is read with a 64 MiB text limit. An XML manifest is converted to a JsonDocument,
    /// and Slides is removed from the result.
    /// </summary>
    internal static async Task<JsonObject?> ReadPresentationAsync(Project project,CancellationToken ct){var envelope=Envelopes(project).FirstOrDefault();if(envelope is null)return null;if(envelope.Properties.TryGetValue(PresentationKey,out var inline))return System.Text.Json.JsonSerializer.SerializeToNode(inline) as JsonObject;if(!ResourcePropertyPath.TryReadString(envelope.Properties,"jpresSourceArchivePath",out var archive))return null;await using var file=new FileStream(ResolveOwnedPath(project.ResourceBasePath,archive),FileMode.Open,FileAccess.Read,FileShare.Read);if(file.Length>MaximumBytes)throw new InvalidDataException("JPRES source archive exceeds the size limit.");using var zip=new ZipArchive(file,ZipArchiveMode.Read);var entry=zip.GetEntry("presentation.json")??zip.GetEntry("presentation.xml")??throw new InvalidDataException("JPRES source archive has no manifest.");var manifest=await JpresManifestReader.ReadTextAsync(entry,64L*1024*1024,ct).ConfigureAwait(false);using var document=entry.Name=="presentation.xml" ?JpresXmlManifestReader.Parse(manifest,new DiagnosticsImportLog()):System.Text.Json.JsonDocument.Parse(manifest);var node=JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();node.Remove("Slides");return node;}
    /// <summary>
    /// Archives are deduplicated by resolved path. Each archive is fully validated before any of
    /// its entries is yielded. The archive stays open only until the caller moves past its last
    /// entry. Subtracting from the limit avoids overflow in the running total. Only file entries
    /// under .files/ are returned.
    /// </summary>
    internal static IEnumerable<(string Path,ZipArchiveEntry Entry)> Files(Project project){var normalizedPaths=new HashSet<string>(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);foreach(var envelope in Envelopes(project)){if(!envelope.Properties.ContainsKey("jpresSourceArchivePath"))continue;if(!ResourcePropertyPath.TryReadString(envelope.Properties,"jpresSourceArchivePath",out var archive))throw new InvalidDataException("JPRES source envelope has no archive path.");var ownedArchive=ResolveOwnedPath(project.ResourceBasePath,archive);if(!normalizedPaths.Add(ownedArchive))continue;using var file=new FileStream(ownedArchive,FileMode.Open,FileAccess.Read,FileShare.Read);if(file.Length>MaximumBytes)throw new InvalidDataException("JPRES source archive exceeds the size limit.");using var zip=new ZipArchive(file,ZipArchiveMode.Read);if(zip.Entries.Count>100000)throw new InvalidDataException("JPRES source archive exceeds the entry count limit.");long expanded=0;var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var found=new List<(string,ZipArchiveEntry)>();foreach(var item in zip.Entries){if(item.Length>MaximumBytes-expanded)throw new InvalidDataException("JPRES source archive exceeds the expanded size limit.");expanded+=item.Length;var itemPath=item.FullName.Replace('\\','/');if(!paths.Add(itemPath))throw new InvalidDataException("JPRES source archive has duplicate entries.");if(item.Name.Length==0||!itemPath.StartsWith(".files/",StringComparison.OrdinalIgnoreCase))continue;if(item.Length>1073741824L||itemPath.Contains(':')||itemPath.Split('/').Any(segment=>segment is ""or "."or ".."))throw new InvalidDataException("JPRES source resource has an unsafe path or size.");found.Add((itemPath,item));}foreach(var entry in found)yield return entry;}}
    /// <summary>
    /// Candidates must sit strictly inside the root, so the root itself and a sibling such as
    /// resources2 are rejected. Each level from the file up to the root is checked for reparse
    /// points.
    /// </summary>
    private static string ResolveOwnedPath(string? resourceBasePath,string path){if(string.IsNullOrWhiteSpace(resourceBasePath))throw new InvalidDataException("JPRES retained resources require the project's owned resource directory.");var root=Path.GetFullPath(resourceBasePath);var candidate=Path.GetFullPath(Path.IsPathFullyQualified(path)?path:Path.Combine(root,path));var comparison=OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;if(!candidate.StartsWith(Path.TrimEndingDirectorySeparator(root)+Path.DirectorySeparatorChar,comparison))throw new InvalidDataException("JPRES retained resource escapes the project's resource directory.");for(FileSystemInfo? node=new FileInfo(candidate);node!=null;node=node as FileInfo is FileInfo f?f.Directory:((DirectoryInfo)node).Parent){if((node.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("JPRES retained resources cannot follow symbolic links.");if(string.Equals(node.FullName,root,comparison))break;}return candidate;}
}
