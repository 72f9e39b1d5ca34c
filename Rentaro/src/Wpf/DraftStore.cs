/*
 * Keeps each user's chat drafts in one file per user, keyed by Guid, and passes the stored bytes
 * through Settings.Protect on both write and read. Load and Save both run drafts through Clean, so
 * stale, empty and excess entries are dropped in both directions.
 */
using Rentaro.Core;
using Rentaro.Desktop;
using System.Text.Json;

namespace Rentaro.Wpf;

public sealed record ChatDraft(string Text,ReplyQuote? Reply,DateTimeOffset Updated,Guid? ClientId=null);
public sealed class DraftStore
{
    readonly string directory;
    public DraftStore(string? directory=null)=>this.directory=directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Rentaro","Drafts");
    /// <summary>
    /// The "N" format writes the user id as 32 hex digits without hyphens.
    /// </summary>
    string FileName(Guid user)=>Path.Combine(directory,user.ToString("N")+".dat");
    public Dictionary<Guid,ChatDraft> Load(Guid user)
    {
        byte[] encrypted;
        try{
            using var file=File.OpenRead(FileName(user));
            // A missing file or folder just means no drafts. A file over 4,000,000 bytes is
            // refused with an IOException that is not caught here.
            if(file.Length>4_000_000)throw new IOException("Файл черновиков слишком большой.");
            encrypted=new byte[checked((int)file.Length)];file.ReadExactly(encrypted);
        }catch(FileNotFoundException)
        {return [];}
        catch(DirectoryNotFoundException)
        {return [];}
        var values=JsonSerializer.Deserialize<Dictionary<Guid,ChatDraft>>(Settings.Protect(encrypted,false))??[];
        return Clean(values);
    }
    /// <summary>
    /// Keeps drafts updated within the last 30 days that have text or a reply, newest first, at
    /// most 100, with text cut to 4000 characters. For example, 150 drafts with 20 older than 30
    /// days leave 130, of which the newest 100 survive.
    /// </summary>
    static Dictionary<Guid,ChatDraft> Clean(Dictionary<Guid,ChatDraft> values)=>values.Where(p=>p.Value.Updated>DateTimeOffset.UtcNow.AddDays(-30)&&(!string.IsNullOrEmpty(p.Value.Text)||p.Value.Reply!=null)).OrderByDescending(p=>p.Value.Updated).Take(100).ToDictionary(p=>p.Key,p=>p.Value with{Text=p.Value.Text[..Math.Min(p.Value.Text.Length,4000)]});
    public void Save(Guid user,Dictionary<Guid,ChatDraft> values)
    {
        // Writing to a .tmp file and then moving it over the real one means the old file is
        // replaced only after the new content is fully written.
        Directory.CreateDirectory(directory);var file=FileName(user);var temp=file+".tmp";
        File.WriteAllBytes(temp,Settings.Protect(JsonSerializer.SerializeToUtf8Bytes(Clean(values)),true));
        File.Move(temp,file,true);
    }
}
