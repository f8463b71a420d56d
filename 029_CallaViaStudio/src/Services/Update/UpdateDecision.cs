/*
 * Decides whether an update can be offered. It parses the published latest version text, compares
 * it with the running version, maps the runtime identifier to a download file suffix, and builds
 * the download, checksum and notes addresses from the three-part version. A refusal never throws;
 * it returns a decision whose reason text says why. RuntimeIdentifier produces OS-architecture
 * strings of the form Evaluate matches against.
 */
namespace CallaVia.Studio.Services.Update;
public readonly record struct UpdateDecision(bool IsUpdateAvailable,Version CurrentVersion,Version? AvailableVersion,UpdatePlatform? Platform,string? UnavailableReason,string? NotesUrl=null)
{
    public static UpdateDecision Evaluate(Version current,string? currentRid,string? latestVersion,bool allowSameVersion=false)
    {
        if(string.IsNullOrWhiteSpace(latestVersion))return new(false,current,null,null,"latest/version пуст");
        if(!TryParseVersion(latestVersion,out var av))return new(false,current,null,null,$"версия latest/version не парсится: '{latestVersion}'");
        if(Normalize(av)<Normalize(current) || (!allowSameVersion&&Normalize(av)==Normalize(current)))return new(false,current,av,null,"установлена актуальная версия");
        // Only win-x64 has a download file, so any other identifier, or a null one, ends here with
        // a reason.
        string? asset = currentRid switch{ "win-x64"=>"windows-x64.exe", _=>null };
        if(asset is null)return new(false,current,av,null,"обновление не поддерживается для "+currentRid);
        var version=av.ToString(3);
        string name=$"callavia-studio-{version}-{asset}",root="https://dl.callavia.example/studio/"+version;
        var platform=new UpdatePlatform{ Url=$"{root}/{name}",ChecksumUrl=$"{root}/checksum.sha256"};
        return new(true,current,av,platform,null,root+"/changelog.md");
    }
    public static bool TryParseVersion(string? s,out Version version){version=new Version();if(string.IsNullOrWhiteSpace(s))return false;var t=s.Trim();var parts=t.Split('.');if(parts.Length!=3)return false;foreach(var p in parts){if(p.Length==0||p.Length>9)return false;if(p.Length>1&&p[0]=='0')return false;if(!p.All(char.IsAsciiDigit))return false;}return Version.TryParse(t,out version!);}
    private static Version Normalize(Version v)=>new(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision));
}
public sealed class UpdatePlatform{ public string Url{get;set;}=""; public string ChecksumUrl{get;set;}="";public long Size{get;set;} }
public static class RuntimeIdentifier{ public static string Current=>(OperatingSystem.IsWindows()?"win":OperatingSystem.IsMacOS()?"osx":OperatingSystem.IsLinux()?"linux":"unknown")+"-"+System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch{ System.Runtime.InteropServices.Architecture.X64=>"x64",System.Runtime.InteropServices.Architecture.Arm64=>"arm64",System.Runtime.InteropServices.Architecture.X86=>"x86",_=>"unknown"}; }
