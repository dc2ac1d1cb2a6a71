/*
 * Installs song packages into the userdata tree by hashing each source file, having an external
 * reader executable extract it into a per-import scratch folder, then moving the extracted header,
 * a JSON index record and the package folder into fixed locations named by the hash. ListInstalled
 * reads those records back, keeping only ones whose package folder and header are both present.
 * Paths are normalized by Full and checked by NoLinks to stay under the root and free of reparse
 * points, and a lock file held exclusively during Import blocks a second import on the same root.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading;
using System.Runtime.Serialization; using System.Security.Cryptography; using System.Diagnostics;

namespace RockBand3DeluxeLauncher {
    /// <summary>
    /// ToString feeds the form's list; Bytes is shown in mebibytes, so 5767168 bytes displays as
    /// "5.5 MB".
    /// </summary>
    [DataContract] public sealed class DlcRecord { [DataMember] public string Id; [DataMember] public string Name; [DataMember] public string Sha256; [DataMember] public string ImportedUtc; [DataMember] public long Bytes; [DataMember] public int Files; public override string ToString() { return Name+"  ·  "+(Bytes/1048576.0).ToString("0.0")+" MB"; } }
    /// <summary>
    /// Shape of the result.json the external reader writes; Ok false with Error set carries the
    /// failure message shown to the user.
    /// </summary>
    [DataContract] public sealed class DlcNativeResult { [DataMember] public bool Ok; [DataMember] public string Name,Error; [DataMember] public long Bytes; [DataMember] public int Files; }
    /// <summary>
    /// AlreadyInstalled means the hash matched an existing record and nothing was copied.
    /// </summary>
    public sealed class DlcImportResult { public bool AlreadyInstalled; public DlcRecord Record; }
    // Long-path handling is switched on so deep package folders avoid the legacy 260-character PathTooLong barrier.
    public static class DlcInstaller {
        /// <summary>
        /// Being in the static constructor, the switches are set before any member of this class
        /// runs.
        /// </summary>
        static DlcInstaller() { AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false); AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false); }
        public static string UserDataRoot { get { return Path.Combine(GameFiles.AppRoot,"userdata"); } }
        private static string PackageRoot(string root) { return Path.Combine(root,"0000000000000000","45410914","00000002"); }
        private static string HeaderRoot(string root) { return Path.Combine(root,"0000000000000000","45410914","Headers","00000002"); }
        private static string IndexRoot(string root) { return Path.Combine(root,".dlc-index"); }
        /// <summary>
        /// An id is exactly 40 uppercase hex digits, the form Import builds from the first 40 of
        /// the 64 characters Digest returns; an index entry holding anything else, including path
        /// text such as "..\x", is rejected.
        /// </summary>
        private static bool ValidId(string id) { return id!=null && id.Length==40 && id.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F')); }
        private static string Full(string path) { if(path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)) path=@"\\"+path.Substring(8); else if(path.StartsWith(@"\\?\",StringComparison.Ordinal)) path=path.Substring(4); string f=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar); return f.StartsWith(@"\\",StringComparison.Ordinal)?@"\\?\UNC\"+f.Substring(2):@"\\?\"+f; }
        /// <summary>
        /// Requires path to be root or below it, then walks from path up through each parent to
        /// root, rejecting any existing element, root included, that is a reparse point such as a
        /// symbolic link or junction; missing trailing parts pass, so destinations can be checked
        /// before they exist.
        /// </summary>
        private static void NoLinks(string root,string path) {
            root=Full(root);path=Full(path);
            if(path!=root && !path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("The DLC destination is outside its data folder.");
            // The walk ends only on reaching root, which the prefix test above guarantees lies on
            // the way up.
            for(string part=path; ; part=Path.GetDirectoryName(part)) {
                if((File.Exists(part)||Directory.Exists(part)) && (File.GetAttributes(part)&FileAttributes.ReparsePoint)!=0) throw new IOException("The DLC data folder contains a redirected path. Use a normal application folder.");
                if(String.Equals(part,root,StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        /// <summary>
        /// The second check also covers every intermediate folder CreateDirectory just made.
        /// </summary>
        private static void EnsureDirectory(string root,string path) { NoLinks(root,path); Directory.CreateDirectory(path); NoLinks(root,path); }
        /// <summary>
        /// Reads 1 MiB blocks, checking cancellation after each, and returns the hash as 64
        /// uppercase hex characters with no separators.
        /// </summary>
        private static string Digest(Stream stream,CancellationToken cancel) { using(SHA256 sha=SHA256.Create()){ byte[] buffer=new byte[1024*1024]; int n; while((n=stream.Read(buffer,0,buffer.Length))!=0) { cancel.ThrowIfCancellationRequested(); sha.TransformBlock(buffer,0,n,buffer,0); } sha.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(sha.Hash).Replace("-",""); } }
        /// <summary>
        /// Compares two whole files by SHA-256 without cancellation; Import uses it to accept an
        /// identical existing header.
        /// </summary>
        private static bool SameFile(string a,string b) { using(FileStream sa=File.OpenRead(a)) using(FileStream sb=File.OpenRead(b)) return Digest(sa,CancellationToken.None)==Digest(sb,CancellationToken.None); }
        private static void CleanScratch(string root,string scratch) { scratch=Full(scratch);root=Full(root);
            // Only a direct child of root named .dlc-import-… may be deleted; the breadth-first
            // walk below checks every folder and file for links before Directory.Delete removes
            // anything.
            if(!String.Equals(Path.GetDirectoryName(scratch),root,StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(scratch).StartsWith(".dlc-import-",StringComparison.Ordinal)) throw new IOException("Invalid temporary import folder.");
            if(!Directory.Exists(scratch)) return;
            var pending=new Queue<string>(); pending.Enqueue(scratch);
            while(pending.Count>0) { string folder=pending.Dequeue(); NoLinks(root,folder); foreach(string file in Directory.GetFiles(folder)) NoLinks(root,file); foreach(string child in Directory.GetDirectories(folder)) pending.Enqueue(child); }
            Directory.Delete(scratch,true);
        }
        public static List<DlcRecord> ListInstalled(string userDataRoot=null) {
            // A missing index folder means nothing has been imported yet, giving an empty list.
            var records=new List<DlcRecord>(); string root=Full(userDataRoot??UserDataRoot), index=IndexRoot(root); NoLinks(root,index);
            if(!Directory.Exists(index)) return records;
            foreach(string file in Directory.GetFiles(index,"*.json")) {
                // Records over 64 KiB, unreadable or malformed are skipped by the empty catch, so
                // one bad file cannot hide the rest.
                try { NoLinks(root,file); if(new FileInfo(file).Length>65536) continue; var record=GameFiles.ReadJson<DlcRecord>(file);
                    // A record counts only when its id is valid and both the package folder and
                    // header named by it exist; an index file alone is not enough.
                    if(record!=null && ValidId(record.Id) && Directory.Exists(Path.Combine(PackageRoot(root),record.Id)) && File.Exists(Path.Combine(HeaderRoot(root),record.Id+".header")))records.Add(record);
                }catch{ }
            }
            return records.OrderBy(r=>r.Name,StringComparer.OrdinalIgnoreCase).ToList();
        }
        public static DlcImportResult Import(string source,CancellationToken cancel,Action<string> progress=null,string userDataRoot=null) {
            // A fresh GUID keeps scratch folders from colliding, and the .dlc-import- prefix is
            // what CleanScratch demands before deleting.
            string root=Full(userDataRoot??UserDataRoot), scratch=Path.Combine(root,".dlc-import-"+Guid.NewGuid().ToString("N")); EnsureDirectory(root,root);
            // The lock file is opened with FileShare.None and held for the whole import, so
            // another Import on this root, in this process or another, fails with an IOException
            // meanwhile; the source is shared read-only while it is hashed.
            NoLinks(root,Path.Combine(root,".dlc-import.lock")); using(FileStream global=new FileStream(Path.Combine(root,".dlc-import.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) using(FileStream stream=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                // The same source bytes always produce the same id and so the same destination.
                cancel.ThrowIfCancellationRequested(); if(progress!=null) progress("Checking "+Path.GetFileName(source)+"…"); string digest=Digest(stream,cancel),id=digest.Substring(0,40);
                string package=Path.Combine(PackageRoot(root),id),header=Path.Combine(HeaderRoot(root),id+".header"),index=Path.Combine(IndexRoot(root),id+".json"); NoLinks(root,package);NoLinks(root,header);NoLinks(root,index);
                // An existing package folder counts as already installed only when a valid record
                // for the id carries the same full 64-character digest; anything else is refused
                // and left untouched.
                if(Directory.Exists(package)) { var existing=ListInstalled(root).FirstOrDefault(r=>r.Id==id); if(existing==null || existing.Sha256!=digest) throw new IOException("An unrecognized folder already occupies this package's location. No files were replaced.");
                    return new DlcImportResult(){AlreadyInstalled=true,Record=existing}; }
                if(File.Exists(package)) throw new IOException("A file already occupies this package's destination.");
                // Nothing has been written under root before this point; the finally block below
                // removes the scratch folder on every exit, ignoring cleanup errors so they never
                // replace the import's outcome.
                EnsureDirectory(root,scratch);
                try {
                    string content=Path.Combine(scratch,"content"),resultPath=Path.Combine(scratch,"result.json"); string reader=Path.Combine(GameFiles.AppRoot,"runtime","rb3-content.exe");
                    if(!File.Exists(reader)) throw new IOException("The DLC importer is missing. Extract the complete application package again.");
                    if(progress!=null) progress("Reading and extracting DLC…");
                    // The reader gets the resolved source path, the content folder, the id and the
                    // result path, each passed through GameFiles.Quote, and runs with its own
                    // folder as working directory.
                    var startInfo=new ProcessStartInfo(reader,String.Join(" ",new[]{Full(source),content,id,resultPath}.Select(GameFiles.Quote))){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(reader)};
                    using(Process process=Process.Start(startInfo)) {
                        if(process==null) throw new IOException("Windows could not start the DLC reader."); var timeout=Stopwatch.StartNew();
                        // Polling every 100 ms notices cancellation quickly; on cancel or after 30
                        // minutes the process is killed and awaited, and cancellation takes
                        // precedence over the timeout message.
                        while(!process.WaitForExit(100)) { if(cancel.IsCancellationRequested || timeout.Elapsed.TotalMinutes>30) { try{process.Kill();process.WaitForExit();}catch{ } cancel.ThrowIfCancellationRequested(); throw new IOException("The DLC reader timed out. No package was installed."); } }
                        // A missing result.json reports the exit code as eight hex digits; success
                        // otherwise needs exit code 0 and Ok set, and the reader's own Error text
                        // is preferred as the message.
                        cancel.ThrowIfCancellationRequested(); if(!File.Exists(resultPath)) throw new IOException("The DLC reader exited without a result (code 0x"+((uint)process.ExitCode).ToString("X8")+"). Extract the complete application package with its runtime DLLs. No package was installed."); var result=GameFiles.ReadJson<DlcNativeResult>(resultPath); if(process.ExitCode!=0 || result==null || !result.Ok) throw new IOException(result==null || String.IsNullOrEmpty(result.Error)?"Could not read this DLC package.":result.Error); if(progress!=null) progress("Finishing DLC installation…");
                        // The reader must lay out content with the same relative package and
                        // header folders as the userdata root, named by the id it was given.
                        string scratchPackage=Path.Combine(PackageRoot(content),id),scratchHeader=Path.Combine(HeaderRoot(content),id+".header");
                        if(!Directory.Exists(scratchPackage) || !File.Exists(scratchHeader)) throw new IOException("The DLC reader did not finish preparing the package.");
                        var record=new DlcRecord(){Id=id,Sha256=digest,Name=result.Name,Files=result.Files,Bytes=result.Bytes,ImportedUtc=DateTime.UtcNow.ToString("o")};
                        string scratchIndex=Path.Combine(scratch,"index.json"); GameFiles.WriteJson(scratchIndex,record);
                        // Destination parents are created and all final paths rechecked just
                        // before moving; this is the last cancellation point.
                        EnsureDirectory(root,PackageRoot(root));EnsureDirectory(root,HeaderRoot(root));EnsureDirectory(root,IndexRoot(root)); NoLinks(root,package);NoLinks(root,header);NoLinks(root,index); cancel.ThrowIfCancellationRequested();
                        // The flags mark which files this call placed, so the rollback after a
                        // failed step deletes only those, and only while the package folder has
                        // not arrived.
                        bool headerMoved=false,recordMoved=false;
                        // A header or record left by an earlier import is reused rather than
                        // replaced, but only when it matches: the header byte for byte by SHA-256,
                        // the record by digest.
                        try { if(File.Exists(header)) { if(!SameFile(header,scratchHeader)) throw new IOException("Conflicting DLC metadata already exists; no files were replaced."); }
                            else { File.Move(scratchHeader,header); headerMoved=true; }
                            if(File.Exists(index)) {
                                var existing=GameFiles.ReadJson<DlcRecord>(index); if(existing.Sha256!=digest) throw new IOException("Conflicting DLC import record.");
                            } else { File.Move(scratchIndex,index); recordMoved=true; }
                            // The package folder moves last because its presence is what Import
                            // and ListInstalled treat as installed.
                            Directory.Move(scratchPackage,package);
                        } catch { if(!Directory.Exists(package)) { if(headerMoved) File.Delete(header); if(recordMoved) File.Delete(index); } throw; }
                        return new DlcImportResult(){Record=record};
                    }
                } finally { try { CleanScratch(root,scratch); } catch { } }
            }
        }
    }
}
