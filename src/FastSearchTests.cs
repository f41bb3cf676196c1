/*
 * Runs deterministic self-checks of indexed file-name search: pattern matching, global sort and
 * paging across several seeded in-memory volume indexes, path and item permission filtering, date
 * metadata states and repair, reuse of cached match sets, lock-free access checks, saved SQLite
 * caches, hybrid live/saved merging, and configuration and JSON round trips. Run seeds VolumeIndex
 * instances through local helpers, queries them mainly through IndexSearch.Find, and stops at the
 * first failed assertion by throwing. Checks share mutable indexes, so their order matters: the
 * date-off step changes the shared indexes and comes after every check that needs dates.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// Deterministic installed Fast Search checks.
/// </summary>
public static class FastSearchTests {
    public static void Run(string runtime) {
        int checks = 0;
        // A failed check throws at once with the text prefixed, so the counter only reaches the
        // final message when every check passed.
        void Assert(bool value,string text) { if(!value)throw new InvalidOperationException("Fast Search: "+text);checks++; }
        // The candidate name is lower-cased invariantly before UTF-8 encoding, so upper-case
        // patterns such as "*.TXT" must be folded by SearchPattern itself.
        static bool Match(string pattern,string name)=>
            new SearchPattern(pattern).Matches(Encoding.UTF8.GetBytes(name.ToLowerInvariant()));
        // Space-separated plain words are each substring tests and all must hit: "xls" is absent
        // from the name, so the second pattern fails.
        Assert(Match("annual PDF","Annual report.pdf")&&!Match("annual xls","Annual report.pdf"),
            "ordinary words remain case-insensitive substrings, all required");
        // A glob is anchored to the whole basename, so "*.txt" rejects "notes.txt.bak", and each ?
        // takes exactly one character, so "123" is too wide for "??".
        Assert(Match("*.TXT","notes.txt")&&!Match("*.txt","notes.txt.bak")&&
            Match("report-??.dat","REPORT-12.dat")&&!Match("report-??.dat","report-123.dat"),
            "wildcards match the complete basename, including exact question-mark width");
        // "résumé" lower-cases to "résumé", and ? must consume the two-byte UTF-8 "é" as one
        // character for ".*" to line up. The empty pattern matches nothing.
        Assert(Match("résum?.*","RÉSUMÉ.txt")&&Match("report *.pdf","annual-report.pdf")&&!Match("", "anything"),
            "Unicode globs and mixed literal/glob terms use the same semantics");
        var compiled=new SearchPattern("report-??.dat");byte[] ascii=Encoding.UTF8.GetBytes("report-12.dat");
        // The first call is a warm-up so one-time setup costs fall outside the measured window,
        // which counts bytes allocated only on this thread.
        compiled.Matches(ascii);long allocated=GC.GetAllocatedBytesForCurrentThread();
        for(int i=0;i<10_000;i++)compiled.Matches(ascii);
        // Under 1024 bytes across 10,000 calls means well below one byte per match.
        Assert(GC.GetAllocatedBytesForCurrentThread()-allocated<1024,
            "warm ASCII wildcard matching allocates no per-row strings or literals");

        // Every seeded date is an offset from this fixed instant, keeping sort results
        // reproducible.
        long basis=new DateTime(2026,1,1,0,0,0,DateTimeKind.Utc).Ticks;
        // X holds report-00000..00699 dated basis+0..699 and Y holds report-00700..00739 dated
        // basis+700..739, so 740 allowed matches exist; each drive also has a much newer file
        // under Denied.
        VolumeIndex[] indexes=[Seed("X:\\",0,700),Seed("Y:\\",700,40)];
        NameResults byDate=Find(new("report*",SearchSort.Modified,true,0),"ready");
        // Newest first puts report-00739 from Y at the top even though X was seeded first. The
        // total is marked capped rather than claimed exact.
        Assert(byDate.Total>=301&&byDate.TotalCapped&&byDate.Hits.Length==300&&
            byDate.Hits[0].Name=="report-00739.txt"&&byDate.Hits[0].Path.StartsWith("Y:\\"),
            "the global newest match can be beyond the first 300 and on a later drive; count is qualified");
        Assert(byDate.Hits.All(h=>!h.Path.Contains("Denied"))&&byDate.Hits.All(h=>!h.SizeKnown),
            "denied newer folders are removed before page selection; service does not invent sizes");
        // Page one held 739 down to 440, so offset 300 must start exactly at 439.
        NameResults page2=Find(new("report*",SearchSort.Modified,true,300),"ready");
        Assert(page2.Offset==300&&page2.Hits.Length==300&&page2.Hits[0].Name=="report-00439.txt"&&
            !page2.Hits.Select(h=>h.Path).Intersect(byDate.Hits.Select(h=>h.Path)).Any(),
            "the second globally sorted page neither repeats nor loses its boundary");
        // 740 matches minus offset 600 leaves 140 rows, 139 down to 0, with nothing after them.
        NameResults page3=Find(new("report*",SearchSort.Modified,true,600),"ready");
        Assert(page3 is{Hits.Length:140,HasMore:false},"the final page has its true remaining length");
        Assert(Find(new("report-00???.txt",SearchSort.Name,false),"ready").Hits[0].Name=="report-00000.txt",
            "global Name order and basename globs work together");
        // X sorts before Y, and the Denied folder is already filtered out, so the first folder is
        // X:\Allowed.
        Assert(Find(new("report*",SearchSort.Folder,false),"ready").Hits[0].Path.StartsWith("X:\\Allowed\\"),
            "Folder ordering is global with stable name and full-path ties");
        Assert(!Find(new("report*",SearchSort.Size,true),"ready").SortAvailable,
            "service size order is unavailable because the service retains no size index");
        // Asking for Modified order while dates are warming yields Name order instead, with
        // SortAvailable false; hence report-00000 comes first.
        NameResults warming=Find(new("report*",SearchSort.Modified,true),"warming");
        Assert(warming is not null&&!warming.SortAvailable&&warming.DateMetadataState=="warming"&&
            warming.Hits[0].Name=="report-00000.txt","warming metadata explicitly falls back to Name order");
        // This mutates the shared indexes, so every date-dependent check on them must run before
        // this point.
        indexes[0].DisableDates();indexes[1].DisableDates();
        NameResults offsetDates=Find(new("report*",SearchSort.Modified,true),"off");
        Assert(offsetDates is not null&&!offsetDates.SortAvailable&&
            offsetDates.Hits.All(h=>h.ModifiedUtc is null),"turning dates off drops retained dates and never reports invented dates");

        // The entry carries DateTime.MaxValue as a file time, so any leak of the journal time into
        // the stored date would be obvious.
        var repairValue=Seed("Z:\\",0,2);UsnEntry repairWrite=new(1000,100,"report-00000.txt",false,
            2,DateTime.MaxValue.ToFileTimeUtc(),99,0);
        // Apply runs first so the write is indexed, then Repair asks the reader callback for the
        // real date, here basis-100, older than the seeded basis+0.
        repairValue.Apply(repairWrite);SearchDateMetadata.Repair(repairValue,repairWrite.File,_=>basis-100);
        var repairedOrder=IndexSearch.Find([repairValue],
            new SearchRequest("report-00000*",SearchSort.Modified,true),FastSearchTests.Allowed,
            "ready",CancellationToken.None,_=>true);
        Assert(repairedOrder.Hits.Single().ModifiedUtc?.Ticks==basis-100&&
            SearchDateMetadata.NeedsRepair(repairWrite),
            "journal writes repair the actual LastWrite date, never the journal timestamp");
        // The reader now reports no date, and the stored basis-100 from the previous repair must
        // be cleared to unknown.
        SearchDateMetadata.Repair(repairValue,repairWrite.File,_=>null);
        Assert(IndexSearch.Find([repairValue],
            new SearchRequest("report-00000*",SearchSort.Modified,true),FastSearchTests.Allowed,
            "ready",CancellationToken.None,_=>true).Hits.Single().ModifiedUtc is null,
            "failed metadata repair remains unknown instead of retaining an old date");
        // Only Reason differs from the entry above, so the value 512 alone turns repair off.
        Assert(!SearchDateMetadata.NeedsRepair(repairWrite with{Reason=512}),
            "deletions do not open a file to repair its date");

        // Offset plus limit stays within 100,000 rows: 99,600+300, 99,900+100, and an int.MaxValue
        // offset clamps to 99,999+1.
        Assert(new SearchRequest("x",SearchSort.Modified,true,99_600).Normalize() is
            {Offset:99_600,Limit:300}&&
            new SearchRequest("x",SearchSort.Modified,true,99_900).Normalize() is
            {Offset:99_900,Limit:100}&&
            new SearchRequest("x",SearchSort.Modified,true,int.MaxValue).Normalize() is
            {Offset:99_999,Limit:1},
            "the bounded last page never overlaps the preceding 300-row page");

        var same=new VolumeIndex("T:\\",5);
        // Folder b is inserted before a, and both files share name and date, so only the full-path
        // tie can put T:\a first under descending Modified order.
        same.Build(each=>{each(new UsnEntry(100,5,"b",true,0,0,0,0));
            each(new UsnEntry(101,5,"a",true,0,0,0,0));
            each(new UsnEntry(1000,100,"same.txt",false,0,0,0,basis));
            each(new UsnEntry(1001,101,"same.txt",false,0,0,0,basis));},true);
        Assert(IndexSearch.Find([same],
            new SearchRequest("same",SearchSort.Modified,true),_=>true,"ready",default,_=>true).Hits.Select(h=>h.Path)
            .SequenceEqual(new[]{"T:\\a\\same.txt","T:\\b\\same.txt"}),
            "equal modified dates and names have a deterministic full-path tie");
        // The token is cancelled before the call, and a null item check is passed, so cancellation
        // must surface as OperationCanceledException without any access check running.
        using(CancellationTokenSource stopped=new()){stopped.Cancel();bool cancelled=false;
            try{IndexSearch.Find([same],
                new SearchRequest("*",SearchSort.Modified,true),_=>true,"ready",stopped.Token,null);}
            catch(OperationCanceledException){cancelled=true;}
            Assert(cancelled,"a superseded query cancels in the shared service query path");
        }
        VolumeIndex reusable=Seed("Q:\\",0,700);
        FindReusable(new SearchRequest("report*",SearchSort.Modified,true));
        // The first query builds the match set; the count recorded here must stay fixed through
        // every later query in this group.
        long builds=reusable.QueryBuilds;
        foreach(SearchSort sort in new[]{SearchSort.Name,SearchSort.Folder,SearchSort.Modified})
            foreach(bool descending in new[]{true,false})
                FindReusable(new SearchRequest("report*",sort,descending));
        Assert(reusable.QueryBuilds==builds,"changing any supported sort direction reuses matching file identities");
        // The new name cannot match "report*", so the cached set stays valid.
        reusable.Apply(new UsnEntry(88000,100,"unrelated.tmp",false,256,0,0,0));
        FindReusable(new SearchRequest("report*",SearchSort.Modified,true));
        Assert(reusable.QueryBuilds==builds,"an unrelated journal filename does not rebuild the matching set");
        int seenItems=0;
        // Denying the newest file must move report-00698 to the top, and the counter proves the
        // check ran per request instead of reusing an earlier grant.
        var permissionRefresh=FindReusable(new SearchRequest("report*",SearchSort.Modified,true),path=>{seenItems++;
                return !path.EndsWith("report-00699.txt",StringComparison.OrdinalIgnoreCase);});
        Assert(seenItems>0&&permissionRefresh.Hits[0].Name=="report-00698.txt",
            "cached matching/order never reuses another request's item permission grant");
        bool couldCollect=false;
        FindReusable(new SearchRequest("report*",SearchSort.Modified,true,0,1),path=>{
            // Another thread applies a journal entry from inside the item check; if the index held
            // its collection lock here, Apply would block and the one-second wait would return
            // false.
            var ran=Task.Run(()=>reusable.Apply(new UsnEntry(88001,100,"also-unrelated.tmp",false,256,0,0,0))).Wait(1000);
            couldCollect=ran;return true;});
        Assert(couldCollect,"Windows item access checks execute without holding the index collection lock");
        bool streamingCouldCollect=false;
        // Names ordinally below report-00350.txt are denied, so eligible rows start at 00350;
        // skipping 100 eligible rows gives 00450, then 50 rows follow.
        var bounded=PreparedSearch.Streaming([reusable],new SearchRequest("report*",
            SearchSort.Name,false,100,50).Normalize(),true,FastSearchTests.Allowed,path=>{
            if(!streamingCouldCollect)streamingCouldCollect=Task.Run(()=>reusable.Apply(
                new UsnEntry(88002,100,"streaming-unrelated.tmp",false,256,0,0,0))).Wait(1000);
            return string.CompareOrdinal(Path.GetFileName(path),"report-00350.txt")>=0;},CancellationToken.None);
        Assert(streamingCouldCollect&&bounded.Hits[0].Name=="report-00450.txt"&&bounded.Hits.Length==50,
            "bounded streaming skips denied raw batches before eligible pagination and does not lock collection during access");

        // A six-character GUID slice keeps concurrent runs apart; the roots folder receives the
        // SQLite caches, and the whole tree is removed in finally.
        string owned=Path.Combine(runtime,"fast-search-"+Guid.NewGuid().ToString("N")[..6]),roots=Path.Combine(owned,"roots");
        Directory.CreateDirectory(roots);
        try{
            // X:\Saved gets 650 files dated basis+0..649, and U:\Extra gets 2 files dated
            // basis+10000 and basis+10001. Each cache also has a root directory row dated one tick
            // earlier.
            WriteCache("x.sqlite","X:\\Saved",650,basis);WriteCache("u.sqlite","U:\\Extra",2,basis+10000);
            NameIndex saved=new(owned);var fallback=saved.Find(new SearchRequest("REPORT-*.TXT",SearchSort.Modified,true));
            // 650+2 files match, and the root directory rows do not. Order runs U 00001, U 00000,
            // then X from 00649 down.
            Assert(fallback.Total==652&&fallback.Hits[0].Path=="U:\\Extra\\report-00001.txt"&&fallback.Hits[2].Name=="report-00649.txt","saved fallback sorts every matching cache before its 300-row page");
            // Position k≥2 holds X report-(651-k), so offset 300 gives report-00351.
            Assert(saved.Find(new SearchRequest("report*",SearchSort.Modified,true,300)).Hits[0].Name=="report-00351.txt","saved fallback pages after global sorting, not after an early subset");
            int serviceCalls=0;
            VolumeIndex serviceCache=Seed("X:\\",0,700);
            // Simulates the service: it runs the live X:\ index and wraps the result in the wire
            // reply, reporting X:\ as a live drive and every size as 0.
            IndexReply Service(SearchRequest request){serviceCalls++;var matches=IndexSearch.Find([serviceCache],request,FastSearchTests.Allowed,"ready",default,_=>true);
                return new("search2",matches.Hits.Select(h=>new IndexHitWire(h.Path,h.IsDirectory,0,h.ModifiedUtc?.Ticks??0)).ToArray(),
                    matches.Total,matches.TotalCapped,[new IndexDrive("X:\\",serviceCache.Count,0,serviceCache.BuiltUtc,"live",null)],"test",matches.State,0,new[]{"search2"},null,null,false,matches.HasMore,matches.Offset,matches.SortAvailable,
                    "ready",true,"","",false,null,true,true,false,null,"");}
            var hybrid=EverywhereSearch.Find(saved,new("report*",SearchSort.Modified,true),Service,
                new CancellationToken());
            // The live X:\ drive covers X:\Saved, so the saved X rows are dropped, while U:\Extra,
            // newer than all live dates, merges in first.
            Assert(hybrid.Total>=301&&hybrid.TotalCapped&&hybrid.Hits[0].Path=="U:\\Extra\\report-00001.txt"&&
                hybrid.Hits.All(h=>!h.Path.Contains("X:\\Saved\\")),"live-covered saved roots are excluded before limiting and other drives merge before sorting");
            var hybridPage2=EverywhereSearch.Find(saved,new("report*",SearchSort.Modified,true,300),Service,
                new CancellationToken());
            // The order is U 00001, U 00000, then live X from 00699 down, so position k≥2 is 701-k
            // and offset 300 gives 00401.
            Assert(hybridPage2.Hits[0].Name=="report-00401.txt"&&!hybrid.Hits.Select(h=>h.Path).Intersect(hybridPage2.Hits.Select(h=>h.Path)).Any(),
                "hybrid service/saved pagination keeps one shared stable order");
            // The reply lists no drives and carries an error text, so the result must fall back to
            // saved caches and label itself legacy, not live.
            var oldService=EverywhereSearch.Find(saved,new("report*",SearchSort.Modified,true),
                _=>new("search2",Array.Empty<IndexHitWire>(),0,false,Array.Empty<IndexDrive>(),"old","Unknown request.",0,null,null,null,false,false,0,false,null,false,"","",false,null,true,true,false,null,""),new CancellationToken());
            Assert(!oldService.Live&&oldService.DateMetadataState=="legacy"&&
                oldService.Hits.Length==300&&oldService.State.Contains("saved scans only"),
                "an older service cannot masquerade as globally sorted live search");
            string config=Path.Combine(owned,"configuration");Directory.CreateDirectory(config);
            // This configuration has no SearchDates field, so loading must default date retention
            // to off.
            File.WriteAllText(Path.Combine(config,"service.json"),"{\"Users\":[],\"Viewers\":{}}");
            Assert(!IndexServiceConfig.Load(config).SearchDates,
                "old and fresh installation configurations keep date retention off");
            File.WriteAllText(Path.Combine(config,"service.json"),
                System.Text.Json.JsonSerializer.Serialize(IndexServiceConfig.Load(config)with{SearchDates=true}));
            Assert(IndexServiceConfig.Load(config).SearchDates,
                "the explicit date option persists in installation configuration");
            // Serialising and reading back the reply checks that paging offset and date state
            // survive System.Text.Json.
            var modernWire=System.Text.Json.JsonSerializer.Deserialize<IndexReply>(
                System.Text.Json.JsonSerializer.Serialize(Service(new SearchRequest("report*",SearchSort.Modified,true,300))));
            Assert(modernWire?.Offset==300&&modernWire.SearchDates&&modernWire.SortAvailable&&
                modernWire.DateMetadataState=="ready",
                "versioned search paging and date state survive the actual JSON contract");
        }finally{try{Directory.Delete(owned,true);}catch(IOException){}}
        // Reached only when every check above passed; the other suites then run in turn.
        Console.WriteLine($"PASS {checks} fast indexed Search checks.");
        SearchChurnTests.Run();FastSearchNativeTests.Run(runtime);

        // Builds an index whose root record 5 holds Allowed (100) and Denied (101). Reports get
        // ids from 1000, names start+i padded to five digits, and dates basis+start+i.
        VolumeIndex Seed(string drive,int start,int count) {
            VolumeIndex index=new(drive,5);index.Build(each=>{
                each(new UsnEntry(100,5,"Allowed",true,0,0,0,0));
                each(new UsnEntry(101,5,"Denied",true,0,0,0,0));
                for(int i=0;i<count;i++)each(new UsnEntry((ulong)(1000+i),100,$"report-{start+i:D5}.txt",false,0,0,0,basis+start+i));
                each(new UsnEntry(9000,101,"report-denied-newest.txt",false,0,0,0,basis+1_000_000));},true);
            return index;
        }
        // Queries the shared X/Y array with path filtering and no item denial.
        NameResults Find(SearchRequest request,string dates="ready")=>
            IndexSearch.Find(indexes,request,FastSearchTests.Allowed,dates,default,_=>true);
        // Without a caller check, every item is allowed, so only path filtering applies.
        NameResults FindReusable(SearchRequest request,Func<string,bool> allowedItem=null)=>
            IndexSearch.Find([reusable],request,FastSearchTests.Allowed,"ready",default,allowedItem??(_=>true));
        void WriteCache(string file,string rootPath,int count,long dates){
            // Pooling is off so disposing the connection releases the file, letting the final
            // directory delete succeed.
            SqliteConnectionStringBuilder builder=new();builder.DataSource=Path.Combine(owned,"roots",file);builder.Pooling=false;
            using SqliteConnection c=new(builder.ToString());c.Open();
            using SqliteCommand create=c.CreateCommand();create.CommandText="CREATE TABLE entries(path TEXT,parent TEXT,name TEXT,directory INTEGER,bytes INTEGER,modified INTEGER)";create.ExecuteNonQuery();
            using SqliteTransaction tx=c.BeginTransaction();using var ins=c.CreateCommand();ins.Transaction=tx;
            // Parameters are created once and rebound per row inside a single transaction.
            ins.CommandText="INSERT INTO entries VALUES($p,$parent,$n,$d,$b,$m)";foreach(string p in new[]{"$p","$parent","$n","$d","$b","$m"})ins.Parameters.Add(new SqliteParameter(p,null));
            // Row -1 is the root directory: empty parent, directory flag 1, size 0, date dates-1.
            // File rows use size i and date dates+i.
            for(int i=-1;i<count;i++) {string fileName=i<0?Paths.Name(rootPath):$"report-{i:D5}.txt";
                ins.Parameters["$p"].Value=i<0?rootPath:Path.Join(rootPath,fileName);
                ins.Parameters["$parent"].Value=i<0?"":rootPath;ins.Parameters["$n"].Value=fileName;ins.Parameters["$d"].Value=i<0?1:0;ins.Parameters["$b"].Value=i<0?0:i;ins.Parameters["$m"].Value=dates+i;ins.ExecuteNonQuery();}
            tx.Commit();
        }
    }
    /// <summary>
    /// Any path containing "Denied" in any letter case is rejected, which hides the seeded Denied
    /// folder and its newest file.
    /// </summary>
    internal static bool Allowed(string path) =>
        !path.Contains("Denied",StringComparison.OrdinalIgnoreCase);
}
