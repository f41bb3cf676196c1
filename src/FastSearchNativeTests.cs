/*
 * Runs a Windows-only end-to-end test of the search service against real NTFS permissions and
 * named pipes. It creates a temporary folder with three .rar files, denies the current user
 * ReadAttributes on one file and ListDirectory on a subfolder, and builds a VolumeIndex from
 * synthetic journal entries. It then sends searches over a pipe whose server runs the lookup while
 * impersonating the client. Next it drives IndexEngine sessions to check paging tokens, revision
 * expiry, client binding, sequence ordering and null normalisation. Fixture counts passed checks
 * and keeps the original security descriptors so the finally block can restore them before
 * deleting the folder.
 */
using System.IO.Pipes;
using System.Security.AccessControl;

namespace BrariVo;

static class FastSearchNativeTests {
    /// <summary>
    /// Check throws on the first failure, so checks counts only passes. The Restore methods write
    /// back only the Access section saved before any deny rule was added.
    /// </summary>
    private sealed class Fixture {
        public int checks;
        public byte[]?originalFile;
        public FileInfo@file = null!;
        public byte[]?originalDirectory;
        public DirectoryInfo directory = null!;
        public DateTime actual;
        public void Check (bool passed,string message){if(!passed)throw new InvalidOperationException("Native Search: "+message);checks++; }
        public void RestoreFile (){var acl=new FileSecurity();acl.SetSecurityDescriptorBinaryForm(originalFile!,AccessControlSections.Access);@file.SetAccessControl(acl); }
        public void RestoreDirectory (){var acl=new DirectorySecurity();acl.SetSecurityDescriptorBinaryForm(originalDirectory!,AccessControlSections.Access);directory.SetAccessControl(acl); }
        /// <summary>
        /// Feeds four entries: folder 100 and two files sit under parent 5, which is the root
        /// number given to VolumeIndex. The third file sits inside folder 100. Modified times are
        /// actual, actual+10 days and actual+20 days, so a newest-first sort ranks the nested file,
        /// then denied-newer, then good.
        /// </summary>
        public void Entries (Action<UsnEntry> each){ each(new(100,5,"Restricted",true,0,0,0,0));each(new(101,5,"good.rar",false,0,0,0,actual.Ticks));each(new(102,5,"denied-newer.rar",false,0,0,0,actual.AddDays(10).Ticks));each(new(103,100,"denied-directory-newest.rar",false,0,0,0,actual.AddDays(20).Ticks)); }
    }
    private sealed class NativeSearch {
        public bool impersonated;public VolumeIndex?index;
        /// <summary>
        /// The callback runs under RunAsClient, and it records whether the thread token is an
        /// impersonation token. It filters results with CanList on folders and CanRead on items, so
        /// they reflect the client's access rather than the server's.
        /// </summary>
        public IndexReply? Search (){ return OverPipe(new SearchRequest("*.rar",SearchSort.Modified,true,0,300),request=>{ using var identity=System.Security.Principal.WindowsIdentity.GetCurrent();impersonated|=identity.ImpersonationLevel==System.Security.Principal.TokenImpersonationLevel.Impersonation;return IndexSearch.Find([index!],new(request.Query,request.Sort,request.Descending,request.Offset,request.Limit),path=>VolumeListing.CanList(path)==true,"ready",default,SearchItemAccess.CanRead,null); }); }
    }
    /// <summary>
    /// Each call uses a fresh pipe name and allows a single instance. The server task waits up to
    /// 10 seconds for the client, then hands the stream to engine.Answer. Awaiting that task after
    /// Exchange rethrows any server-side exception.
    /// </summary>
    internal static IndexReply SessionOverPipe(IndexEngine engine,IndexRequest request){
        var name="BrariVo.Search.session-"+Guid.NewGuid().ToString("N");using var server=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
        var answer=Task.Run(async()=>{ await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));await engine.Answer(server,CancellationToken.None); });
        // The client grants Impersonation level so the server side can act as this user.
        using var client=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.None,System.Security.Principal.TokenImpersonationLevel.Impersonation);client.Connect(10000);
        var result=IndexClient.Exchange(client,request,10000);answer.GetAwaiter().GetResult();return result??throw new IOException("Session search reply missing.");
    }
    internal static IndexReply OverPipe(SearchRequest request,Func<IndexRequest,NameResults>find){
        var name="BrariVo.Search.test-"+Guid.NewGuid().ToString("N");using var server=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
        var answer=Task.Run(async()=>{ await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            using var reader=new StreamReader(server,System.Text.Encoding.UTF8,false,4096,true);
            var line=await reader.ReadLineAsync();var wire=System.Text.Json.JsonSerializer.Deserialize<IndexRequest>(line??"null")??throw new IOException("Search request missing.");
            // RunAsClient runs the delegate synchronously, so results is assigned before the next
            // statement reads it.
            NameResults? results=null;server.RunAsClient(new System.IO.Pipes.PipeStreamImpersonationWorker(()=>results=find(wire)));var result=results!;
            // A hit with no modified time is sent as 0 ticks.
            var reply=new IndexReply("search2",result.Hits.Select(h=>new IndexHitWire(h.Path,h.IsDirectory,0,h.ModifiedUtc?.Ticks??0)).ToArray(),result.Total,result.TotalCapped,[],"fixture",result.State,0,["search2"],null,null,false,result.HasMore,result.Offset,result.SortAvailable,result.DateMetadataState,false,"","",false,null,true,true,false,null,"");
            await server.WriteAsync(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(reply)+"\n"));await server.FlushAsync();
        });
        using var client=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.None,System.Security.Principal.TokenImpersonationLevel.Impersonation);client.Connect(10000);
        var result=IndexClient.Exchange(client,new IndexRequest("search2",request.Query,request.Limit,"stable","",request.Sort,request.Descending,request.Offset,null,"","","","",0,null,true,SearchKind.Both,null,null),10000);answer.GetAwaiter().GetResult();return result??throw new IOException("Search reply missing.");
    }
    internal static void Run(string runtime) {
        // The folder name gets six hex characters from a new GUID, so repeated runs do not
        // collide.
        var t=new Fixture();t.checks=0;var dir=Path.Combine(runtime,"search-acl-"+Guid.NewGuid().ToString("N")[..6]);Directory.CreateDirectory(dir);var inside=Path.Combine(dir,"Restricted");Directory.CreateDirectory(inside);
        var file=Path.Combine(dir,"good.rar");var denied=Path.Combine(dir,"denied-newer.rar");var deniedDir=Path.Combine(inside,"denied-directory-newest.rar");
        File.WriteAllText(file,"owned metadata fixture");File.WriteAllText(denied,"owned metadata fixture");File.WriteAllText(deniedDir,"owned metadata fixture");
        // Both descriptors are captured before the try block, which lets the finally block restore
        // them on any failure.
        t.actual=new DateTime(2020,1,2,0,0,0,DateTimeKind.Utc);File.SetLastWriteTimeUtc(file,t.actual);t.file=new(denied);t.directory=new(inside);t.originalFile=t.file.GetAccessControl().GetSecurityDescriptorBinaryForm();t.originalDirectory=t.directory.GetAccessControl().GetSecurityDescriptorBinaryForm();
        using var identity=System.Security.Principal.WindowsIdentity.GetCurrent();var user=identity.User!;
        try{
            var acl=t.file.GetAccessControl();acl.AddAccessRule(new(user,FileSystemRights.ReadAttributes,AccessControlType.Deny));t.file.SetAccessControl(acl);
            var dacl=t.directory.GetAccessControl();dacl.AddAccessRule(new(user,FileSystemRights.ListDirectory,AccessControlType.Deny));t.directory.SetAccessControl(dacl);
            t.Check(VolumeListing.CanList(dir)==true&&SearchItemAccess.CanRead(denied),"NTFS permits attributes through a listable parent even with a direct ReadAttributes denial");
            t.Check(VolumeListing.CanList(inside)==false,"the owned restricted folder cannot be listed");
            // The trailing backslash makes this a root path, and 5 matches the parent number used
            // in Entries.
            var index=new VolumeIndex(dir.TrimEnd('\\')+"\\",5);
            index.Build(t.Entries,true);var native=new NativeSearch();native.index=index;native.impersonated=false;
            var reply=native.Search();
            // Expects two hits. The nested file is excluded because Restricted cannot be listed,
            // and denied-newer (+10 days) sorts ahead of good.
            t.Check(native.impersonated&&reply!=null&&reply.Total==2&&!reply.Capped&&reply.Hits is{Length:2}&&reply.Hits[0].Path==denied&&reply.Hits[1].Path==file,"real RunAsClient search follows effective metadata permission and excludes an unlistable directory before counting");
            t.Check(reply!.Hits[1].ModifiedTicks==t.actual.Ticks&&SearchItemAccess.Modified(file)==t.actual.Ticks,"metadata reads retain actual LastWrite, not observation time");
            t.RestoreDirectory();
            // With the list denial removed, the same index now yields all three files.
            t.Check(native.Search() is{Total:3}recheck&&recheck.Hits is{Length:3},"a later reply rechecks directory access under the client instead of reusing an ACL decision");
            using var search=new IndexEngine(dir,[index],null);
            // Limit 1 forces paging. Sequence 10, client "first" and request "one" set the session
            // identity that later requests are compared against.
            var request=new IndexRequest("search3","*.rar",1,"stable","",SearchSort.Modified,true,0,null,"first","one","","",10,null,true,SearchKind.Both,null,null);
            var first=SessionOverPipe(search,request);
            t.Check(first.Hits.Length==1&&first.QueryToken.Length>0&&first.IndexRevision.Length>0&&first.Cursor is{Length:>0},
                "actual service request handler returns versioned query identity and revision over JSON");
            // The second page reuses the first reply's token, revision and cursor at offset 1.
            var nextRequest=request with{Offset=1,QueryToken=first.QueryToken,IndexRevision=first.IndexRevision,RequestId="two",Cursor=first.Cursor};
            var second=SessionOverPipe(search,nextRequest);
            t.Check(second.Offset==1&&!second.RevisionExpired&&second.Hits[0].Path!=first.Hits[0].Path,
                "session page reuses its revision and advances after globally eligible ordering");
            // Only the client id changes, and the session must not be reused, so the reply
            // restarts at offset 0 with the revision expired.
            var before=SessionOverPipe(search,nextRequest with{ClientId="second"});
            t.Check(before.RevisionExpired&&before.Offset==0,"query identity is bound to the requesting user and independent client");
            // Applying any new entry changes the index revision, even for an unrelated file.
            index.Apply(new(88000,5,"unrelated.tmp",false,256,0,0,0));
            var third=SessionOverPipe(search,nextRequest);
            t.Check(third.RevisionExpired&&third.Offset==0,"a changed index expires the old page cursor and restarts at the first page");
            // The "search-revision" operation with an empty query should return no hits and only
            // the current revision.
            var summary=SessionOverPipe(search,new("search-revision","",300,"stable","",SearchSort.Modified,true,0,null,"","","","",0,null,true,SearchKind.Both,null,null));
            t.Check(summary.Hits.Length==0&&summary.IndexRevision==third.IndexRevision,"the lightweight revision endpoint checks coverage without rebuilding search results");
            // Sequence 9 is lower than the session's 10, so the reply should be marked superseded.
            var stale=SessionOverPipe(search,request with{Sequence=9});
            t.Check(stale.Hits.Length==0&&stale.State.Contains("superseded"),"an out-of-order old request cannot cancel or replace its client's newer query");
            var normalised=SessionOverPipe(search,request with{ClientId=null,RequestId=null,Query=null,Cursor=null,QueryToken=null,IndexRevision=null});
            t.Check(normalised.Hits.Length==0&&normalised.QueryToken.Length>0,"explicit null strings on the search wire are normalised before session processing");
        }finally{t.RestoreFile();t.RestoreDirectory();Directory.Delete(dir,true);}
        Console.WriteLine($"PASS {t.checks} Windows impersonated Search checks.");
    }
}
