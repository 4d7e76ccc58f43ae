/*
 * Installs a per-user application from a zip embedded in the executable. The bundle is copied to a
 * staging folder, its length and SHA-256 are checked against the Release values, and it is
 * extracted into a versioned folder. Every installed file is compared with the archive, the
 * application's own self-test is run, and then the Start menu shortcut is pointed at the folder.
 * Verify and Probe also run when that folder already exists, so a repeat install re-checks it.
 * RequireOrdinary rejects reparse points on each path it checks, and a lock file held for all of
 * Install stops two setups from running at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Quiet mode needs exactly one argument, "--quiet". Any other non-empty argument list
        // returns 2 without installing.
        var quiet=args.AsSpan().SequenceEqual(["--quiet"]);
        if(args.Length>0&&!quiet)return 2;
        var russian=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ru";
        try
        {
            Install();
            if(!quiet)MessageBox.Show(russian?"NORRORIO VPN установлен. Откройте его через меню «Пуск».":"NORRORIO VPN is installed. Open it from the Start menu.","NORRORIO VPN");
            return 0;
        }
        catch(Exception e)
        {
            if(!quiet)MessageBox.Show((russian?"Установка NORRORIO VPN не завершена.\n":"NORRORIO VPN setup did not complete.\n")+e.Message,"NORRORIO VPN",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }
    private static void Install()
    {
        var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var root=Path.Combine(local,"Programs","NORRORIO VPN");
        var versions=Path.Combine(root,"versions");
        Directory.CreateDirectory(versions);
        RequireOrdinary(root);RequireOrdinary(versions);
        // FileShare.None makes a second concurrent setup fail to open this file, and that failure
        // is reported like any other. The lock is released when Install returns.
        using var setupLock=new FileStream(Path.Combine(root,"setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // The first 12 characters of the hash separate two builds that share a version string.
        var folder=Path.Combine(versions,$"{Release.Version}-{Release.Sha[..12]}");
        // Staging lives under root, so Directory.Move later stays on one volume; Directory.Move
        // cannot cross volumes.
        var temp=Path.Combine(root,$"stage-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);
        try
        {
            var zip=Path.Combine(temp,"release.zip");
            using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("release.zip")??throw new InvalidDataException("Missing release bundle."))
            using(var output=new FileStream(zip,FileMode.CreateNew))input.CopyTo(output);
            // The length is compared first, so a wrong-sized copy fails before any hashing.
            using(var stream=File.OpenRead(zip))if(stream.Length!=Release.Size||!Convert.ToHexStringLower(SHA256.HashData(stream)).Equals(Release.Sha,StringComparison.Ordinal))throw new InvalidDataException("Release checksum mismatch.");
            var extract=Path.Combine(temp,"payload");
            // An existing folder is reused rather than replaced, but it must still match the
            // archive exactly and pass the self-test.
            if(!Directory.Exists(folder))
            {
                ZipFile.ExtractToDirectory(zip,extract);
                Verify(extract,zip);
                Probe(extract);
                Directory.Move(extract,folder);
            }
            else
            {
                Verify(folder,zip);
                Probe(folder);
            }
            RegisterShortcut(versions,folder);
        }
        finally
        {
            // Runs on success and failure alike. After a successful move, payload is no longer
            // inside the staging folder.
            Directory.Delete(temp,true);
        }
    }
    private static void RequireOrdinary(string path)
    {
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Installation path redirects to another location.");
    }
    private static void Verify(string folder,string zip)
    {
        RequireOrdinary(folder);
        using var archive=ZipFile.OpenRead(zip);
        // Directory entries have an empty Name and are skipped. Keys ignore case to match Windows
        // paths, and two entries differing only in case make ToDictionary throw.
        var expected=archive.Entries.Where(entry=>entry.Name.Length>0).ToDictionary(entry=>entry.FullName,StringComparer.OrdinalIgnoreCase);
        var pending=new Stack<string>();pending.Push(folder);
        // Walks the tree depth-first with an explicit stack, checking each directory and file for
        // reparse points before it is used.
        while(pending.TryPop(out var current))foreach(var item in Directory.EnumerateFileSystemEntries(current))
        {
            RequireOrdinary(item);
            if(Directory.Exists(item))pending.Push(item);
            else
            {
                // Converts a path such as sub\a.dll to sub/a.dll so it matches the zip entry's
                // FullName.
                var key=Path.GetRelativePath(folder,item).Replace('\\','/');
                // Removing each match means a file can satisfy only one entry; whatever remains
                // afterwards is missing from disk.
                if(!expected.Remove(key,out var entry))throw new InvalidDataException("Unexpected installed file.");
                using var packed=entry.Open();using var file=File.OpenRead(item);
                if(file.Length!=entry.Length||!SHA256.HashData(packed).AsSpan().SequenceEqual(SHA256.HashData(file)))throw new InvalidDataException("Installed file checksum mismatch.");
            }
        }
        if(expected.Count>0)throw new InvalidDataException("Installed files are missing.");
    }
    private static void Probe(string folder)
    {
        var info=new ProcessStartInfo(Path.Combine(folder,"NORRORIO.VPN.exe")){WorkingDirectory=folder,CreateNoWindow=true};
        // Passes the Release code and version so the executable can check them itself; only exit
        // code 0 counts as a pass.
        info.ArgumentList.Add("--update-probe");info.ArgumentList.Add(Release.Code.ToString(CultureInfo.InvariantCulture));info.ArgumentList.Add(Release.Version);
        using var process=Process.Start(info)??throw new IOException("Could not verify installed application.");
        // The self-test gets 30 seconds, after which it is killed, its exit awaited so the staging
        // folder can be removed, and setup fails.
        if(!process.WaitForExit(30_000)){process.Kill();process.WaitForExit();throw new TimeoutException("Application verification timed out.");}
        if(process.ExitCode!=0)throw new InvalidDataException("Installed application verification failed.");
    }
    private static void RegisterShortcut(string versions,string target)
    {
        var programs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"NORRORIO");
        Directory.CreateDirectory(programs);
        var link=Path.Combine(programs,"NORRORIO VPN.lnk");
        // WScript.Shell is reached through late-bound COM, so member names on these objects are
        // resolved only at run time.
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true)!)!;
        if(File.Exists(link))
        {
            RequireOrdinary(link);
            string current=shell.CreateShortcut(link).TargetPath;
            var folder=Path.GetDirectoryName(current);
            // Keeps an existing shortcut unless it points at NORRORIO.VPN.exe in a direct
            // subfolder of versions whose name starts with an older parsable version, so a newer
            // or foreign target is never downgraded or replaced.
            if(folder==null||!string.Equals(Path.GetDirectoryName(folder),versions,StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetFileName(current),"NORRORIO.VPN.exe",StringComparison.OrdinalIgnoreCase)||!Version.TryParse(Path.GetFileName(folder).Split('-')[0],out var old)||old>=Version.Parse(Release.Version))return;
        }
        // The shortcut is saved under a random name and then moved over the real one, so the link
        // is swapped in one step. If saving or moving fails, the finally block removes the draft.
        var draft=Path.Combine(programs,$"{Guid.NewGuid():N}.lnk");
        try
        {
            dynamic created=shell.CreateShortcut(draft);
            created.TargetPath=Path.Combine(target,"NORRORIO.VPN.exe");created.WorkingDirectory=target;created.IconLocation=Path.Combine(target,"NORRORIO.VPN.ico");created.Description="NORRORIO VPN";created.Save();
            File.Move(draft,link,true);
        }
        finally
        {
            if(File.Exists(draft))File.Delete(draft);
        }
    }
}
