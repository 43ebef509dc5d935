/*
 * Keeps a game installation in one root folder in step with signed release manifests. It hashes
 * local files, downloads the ones that differ into a staging folder, and swaps them in under a
 * journal so an interrupted update can be rolled back. Each public method that changes files first
 * takes the exclusive operation.lock stream and runs RecoverLocked, so a journal left by a crash
 * is settled before new work starts. installed.json keeps the raw signed manifest of the current
 * release, and history.jsonl gains one line per successful commit.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace FenraTo.Core;

/// <summary>
/// availableSpace can be replaced by the caller. fault gets the 1-based count of changes applied so
/// far, and any exception it throws goes through the same rollback path as a real failure.
/// </summary>
public sealed class Installer(string root, TrustConfig trust, Func<string, long>? availableSpace = null, Action<int>? fault = null)
{
    /// <summary>
    /// The default measures free space on the drive that holds the given path.
    /// </summary>
    readonly TrustConfig trust = trust; readonly Func<string,long> availableSpace = availableSpace ?? (p => new DriveInfo(Path.GetPathRoot(p)!).AvailableFreeSpace); readonly Action<int>? fault = fault;
    public string Root { get; } = SafePaths.Root(root);
    /// <summary>
    /// Meta("") is the .fenrato folder itself, which Lock uses to create it.
    /// </summary>
    string Meta(string name) => SafePaths.Inside(Root, ".fenrato/" + name, false);
    /// <summary>
    /// FileShare.None makes a second open on the same root fail until this stream is disposed, so
    /// callers hold it with using for the whole operation.
    /// </summary>
    FileStream Lock(){Directory.CreateDirectory(Root);Directory.CreateDirectory(Meta(""));return new(Meta("operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
    /// <summary>
    /// Returns null when nothing is installed. The signature is checked again on every read, and
    /// the raw text is kept so the journal can restore it unchanged.
    /// </summary>
    public (ReleaseManifest Release,string Raw)? Installed()
    {
        var p=Meta("installed.json");if(!File.Exists(p))return null;var raw=File.ReadAllText(p);var m=Authenticity.Verify<ReleaseManifest>(raw,trust);Authenticity.Validate(m,true);return(m,raw);
    }
    public static bool IsGameRunning(string root,string entry)
    {
        // Processes are first matched by file name only; the full module path then tells this
        // install apart from copies elsewhere.
        var expected=SafePaths.Inside(root,entry,true);var name=Path.GetFileNameWithoutExtension(entry);
        foreach(var p in Process.GetProcessesByName(name))using(p)
        {
            // A process whose module path cannot be read counts as running. One that exits while
            // being inspected is skipped.
            try{if(string.Equals(p.MainModule?.FileName,expected,StringComparison.OrdinalIgnoreCase))return true;}
            catch(System.ComponentModel.Win32Exception){return true;}
            catch(InvalidOperationException){}
        }
        return false;
    }
    public async Task<List<ReleaseFile>> MissingAsync(ReleaseManifest manifest,IProgress<TransferProgress>? progress=null,CancellationToken ct=default)
    {
        // Progress is measured in bytes from the manifest sizes, so a missing file still moves the
        // counter by its full size.
        Authenticity.Validate(manifest,true);var bad=new List<ReleaseFile>();long checkedBytes=0,total=manifest.Files.Sum(f=>f.Size);
        foreach(var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // The checks short-circuit: the hash is only computed when the file exists and its
            // length matches.
            var path=SafePaths.Inside(Root,f.Path,true);if(!File.Exists(path)||new FileInfo(path).Length!=f.Size||await Authenticity.HashAsync(path,ct)!=f.Sha256)bad.Add(f);
            checkedBytes+=f.Size;progress?.Report(new TransferProgress("Verificando "+f.Path,checkedBytes,total,0,null));
        }
        return bad;
    }
    public async Task<InstallReport> InstallAsync(string envelope,ApiClient api,int speedKiB,IProgress<TransferProgress>? progress=null,CancellationToken ct=default)
    {
        using var gate=Lock();
        RecoverLocked();
        var release=Authenticity.Verify<ReleaseManifest>(envelope,trust);Authenticity.Validate(release,false);
        if(Versions.Parse(release.MinLauncherVersion)>Versions.Launcher)throw new IOException("Atualize o launcher antes de instalar esta versão do jogo.");
        var previous=Installed();
        if(previous is not null)
        {
            // Kind and channel must match and the sequence must not go down. An equal sequence is
            // allowed, which lets a repair reinstall the same release.
            if(previous.Value.Release.Kind!=release.Kind||previous.Value.Release.Channel!=release.Channel||release.Sequence<previous.Value.Release.Sequence)throw new IOException("Downgrade ou troca de canal exige uma pasta separada e manifesto autorizado.");
            if(IsGameRunning(Root,previous.Value.Release.EntryPoint))throw new IOException("Feche o cliente antes de atualizar ou reparar.");
        }
        var missing=await MissingAsync(release,progress,ct);
        var extra=Encoding.UTF8.GetByteCount(envelope)+(previous is null?0:Encoding.UTF8.GetByteCount(previous.Value.Raw));
        // Example: 100 MiB missing with 10 KB envelopes for both releases needs 200 MiB + 80 KB +
        // 16 MiB. checked throws OverflowException instead of wrapping.
        var needed=checked(missing.Sum(x=>x.Size)*2+extra*4L+16*1024*1024);
        if(availableSpace(Root)<needed)throw new IOException("Espaço livre insuficiente para instalar com recuperação segura.");
        // The staging folder is keyed by release id and is not deleted on failure. It is removed
        // after a commit or by CleanTemporary.
        var stage=Meta("downloads/"+release.ReleaseId);Directory.CreateDirectory(stage);
        foreach(var f in missing)
        {
            ct.ThrowIfCancellationRequested();await api.DownloadAsync(release,f,SafePaths.Inside(stage,f.Path,true),speedKiB,progress,ct);
        }
        ct.ThrowIfCancellationRequested();progress?.Report(new TransferProgress("Aplicando arquivos verificados. Aguarde.",0,0,0,null));
        // Result: files downloaded, files already correct, files removed, and the new version.
        int count=CommitLocked(envelope,stage,missing,previous);
        return new(missing.Count,release.Files.Count-missing.Count,count,release.Version);
    }
    public void Recover(){using var gate=Lock();RecoverLocked();}
    /// <summary>
    /// An "applying" journal is undone, while a "committed" one only needs cleanup. The journal is
    /// deleted last, so a crash during cleanup repeats this on the next call.
    /// </summary>
    void RecoverLocked()
    {
        var journalPath=Meta("journal.json");if(!File.Exists(journalPath))return;
        var journal=Json.Read<InstallJournal>(File.ReadAllText(journalPath));
        ValidateJournal(journal);
        if(journal.Phase!="committed")Rollback(journal);
        if(Directory.Exists(Meta("rollback")))SafePaths.DeleteTree(Root,".fenrato/rollback");
        File.Delete(journalPath);
    }
    /// <summary>
    /// Limits journal paths to files named in the signed incoming or previous manifests, with no
    /// path repeated, before any file is moved because of them.
    /// </summary>
    void ValidateJournal(InstallJournal journal)
    {
        var incoming=Authenticity.Verify<ReleaseManifest>(journal.Incoming,trust);Authenticity.Validate(incoming,true);
        var allowed=incoming.Files.Select(f=>f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(journal.Previous is not null){var previous=Authenticity.Verify<ReleaseManifest>(journal.Previous,trust);Authenticity.Validate(previous,true);allowed.UnionWith(previous.Files.Select(f=>f.Path));}
        if(journal.Phase is not("applying" or "committed"))throw new InvalidDataException("Journal inválido.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var c in journal.Changes){SafePaths.ValidateRelative(c.Path);if(!allowed.Contains(c.Path)||!seen.Add(c.Path))throw new InvalidDataException("Operação fora dos manifestos assinados.");}
    }
    /// <summary>
    /// Changes are undone in reverse order. A backed-up file is moved back into place; a file that
    /// did not exist before is deleted.
    /// </summary>
    void Rollback(InstallJournal journal)
    {
        foreach(var c in journal.Changes.AsEnumerable().Reverse())
        {
            var live=SafePaths.Inside(Root,c.Path,true);var backup=SafePaths.Inside(Meta("rollback"),c.Path,true);
            if(File.Exists(backup)){Directory.CreateDirectory(Path.GetDirectoryName(live)!);File.Move(backup,live,true);}
            else if(!c.Existed&&File.Exists(live))File.Delete(live);
        }
        // With no previous release the install marker is removed, leaving the folder as not
        // installed.
        if(journal.Previous is null){if(File.Exists(Meta("installed.json")))File.Delete(Meta("installed.json"));}else SafePaths.WriteAtomic(Meta("installed.json"),journal.Previous);
    }
    int CommitLocked(string raw,string stage,List<ReleaseFile> missing,(ReleaseManifest Release,string Raw)? previous)
    {
        var incoming=Authenticity.Verify<ReleaseManifest>(raw,trust);
        var keep=incoming.Files.Select(f=>f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removals=previous is null?new List<ReleaseFile>():previous.Value.Release.Files.Where(f=>!keep.Contains(f.Path)).ToList();
        // Checked again because the client may have been started during the download.
        if(previous is not null&&IsGameRunning(Root,previous.Value.Release.EntryPoint))throw new IOException("O cliente foi aberto durante o download. Feche-o e tente novamente.");
        var journal=new InstallJournal{Incoming=raw,Previous=previous?.Raw};
        // Existed is recorded before anything moves, so rollback knows whether to restore or
        // delete.
        foreach(var f in missing)journal.Changes.Add(new FileChange(f.Path,File.Exists(SafePaths.Inside(Root,f.Path,true)),false));
        foreach(var f in removals)journal.Changes.Add(new FileChange(f.Path,File.Exists(SafePaths.Inside(Root,f.Path,true)),true));
        // The journal is written before the first move, so a crash at any later point leaves
        // enough on disk to roll back.
        ValidateJournal(journal);SafePaths.WriteAtomic(Meta("journal.json"),Json.Write(journal));
        try
        {
            int applied=0;
            foreach(var c in journal.Changes)
            {
                var live=SafePaths.Inside(Root,c.Path,true);var old=SafePaths.Inside(Meta("rollback"),c.Path,true);
                Directory.CreateDirectory(Path.GetDirectoryName(live)!);Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                // The current file is parked under rollback. For a removal this move is the
                // deletion.
                if(c.Existed)File.Move(live,old,true);
                if(!c.Delete)File.Move(SafePaths.Inside(stage,c.Path,true),live,true);
                fault?.Invoke(++applied);
            }
            // installed.json is written before the phase becomes committed; a crash in between
            // rolls back and restores the previous manifest.
            SafePaths.WriteAtomic(Meta("installed.json"),raw);journal.Phase="committed";SafePaths.WriteAtomic(Meta("journal.json"),Json.Write(journal));
        }
        catch
        {
            Rollback(journal);
            if(Directory.Exists(Meta("rollback")))SafePaths.DeleteTree(Root,".fenrato/rollback");
            File.Delete(Meta("journal.json"));throw;
        }
        if(Directory.Exists(Meta("rollback")))SafePaths.DeleteTree(Root,".fenrato/rollback");
        File.Delete(Meta("journal.json"));
        if(Directory.Exists(stage))SafePaths.DeleteTree(Root,".fenrato/downloads/"+incoming.ReleaseId);
        // Appends by rewriting the whole file atomically, so the history never ends with a partial
        // line.
        SafePaths.WriteAtomic(Meta("history.jsonl"),(File.Exists(Meta("history.jsonl"))?File.ReadAllText(Meta("history.jsonl")):"")+JsonSerializer.Serialize(new{when=DateTimeOffset.UtcNow,incoming.ReleaseId,incoming.Version,incoming.Sequence})+"\n");
        return removals.Count;
    }
    /// <summary>
    /// Recovery runs first, because an applying journal needs files still in staging.
    /// </summary>
    public void CleanTemporary(){using var gate=Lock();RecoverLocked();var d=Meta("downloads");if(Directory.Exists(d))SafePaths.DeleteTree(Root,".fenrato/downloads");}
    public async Task<Process> PlayAsync(ReleaseManifest latest,CancellationToken ct=default)
    {
        // The lock is released when the method returns; the started process keeps running without
        // it.
        using var gate=Lock();RecoverLocked();var installed=Installed()??throw new IOException("Instale o cliente primeiro.");
        if(!Versions.CanPlay(installed.Release,latest))throw new IOException("Atualização obrigatória: instale a versão compatível.");
        // Every managed file is hashed before each launch.
        if((await MissingAsync(installed.Release,null,ct)).Count>0)throw new IOException("Arquivos gerenciados alterados: use Reparar antes de jogar.");
        var psi=new ProcessStartInfo(SafePaths.Inside(Root,installed.Release.EntryPoint,true)){WorkingDirectory=Root,UseShellExecute=false};
        return Process.Start(psi)??throw new IOException("Não foi possível iniciar o cliente.");
    }
}
