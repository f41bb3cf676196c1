/*
 * Runs a regression suite for broad name and date search. It builds two in-memory volume indexes
 * from synthetic names, parent links and dates, then compares the pages that IndexSearch.Find
 * returns against a reference list sorted independently with SearchPageBuilder.Compare. The local
 * Make helper feeds rows to both the index and the shared reference list, and only adds to the
 * reference when top rows are off. The checks cover cursor and offset paging for each sort and
 * direction, scope, kind and date filters, journal and date overlays, cursor expiry, lock-free
 * access callbacks, the cache budget and the final capped page. The first failed check throws; if
 * all pass, a JSON summary is written into the runtime folder.
 */
using System.Text;

namespace BrariVo;

/// <summary>Little regression suite for whole-drive Name/date ranking.</summary>
public static class BroadSearchTests
{
    public static void Run(string runtime)
    {
        // Counts only passing checks; a false value throws with the check's text, so no later
        // check runs.
        int checks=0;
        void Check(bool value,string text)
        {
            if(!value) throw new InvalidOperationException("Broad Search: "+text);
            checks++;
        }
        Check(new SearchPattern("*.*").Matches("readme"u8)&&new SearchPattern("*.*").Matches("work"u8),"both match-all patterns include extensionless names");
        Check(new SearchRequest("*",SearchSort.Modified,true,0,300).MatchKey==new SearchRequest("*.*",SearchSort.Modified,true,0,300).MatchKey,"equivalent match-all patterns reuse matching work without changing display text");
        List<NameHit> reference=[];
        // Makes three directories first: 100 ("a") and 102 ("Denied") with parent 5, the same
        // number given to the constructor, and 101 ("child") under 100. The files then spread
        // across them.
        VolumeIndex Make(string root,int count,bool topRows=false)
        {
            VolumeIndex index=new(root,5){TopRowsEnabled=topRows};
            index.Build(each=>
            {
                each(new(100,5,"a",true,0,0,0,638000000000000000L));
                each(new(101,100,"child",true,0,0,0,638000000000000000L));
                each(new(102,5,"Denied",true,0,0,0,638000000000000000L));
                foreach(string name in new[]{"a","a\\child","Denied"}) if(!topRows) reference.Add(new(Path.Join(root,name),Paths.Name(name),true,0,new DateTime(638000000000000000,DateTimeKind.Utc),root,DateTime.UtcNow,true,false));
                for(int i=0;i<count;i++)
                {
                    // Names cycle through five prefixes, and every fifth row is a bare "same", so
                    // many names tie and the sort tie-breaks get tested. Example: i=7 gives
                    // nameKind 2, so "é-000007"; 7%3 and 7%2 are both 1, so parent 101
                    // ("a\\child"); and the date is base+7.
                    int nameKind=i%5;
                    string name=(nameKind switch{0=>"same",1=>"_-",2=>"é-",3=>"K-",_=>"z-"})+(i%5==0?"":i.ToString("D6"));
                    // Rows with i%17==0 get date 0, which the reference records as a null modified
                    // time. i=0 is both a "same" row and one of these, under "Denied".
                    ulong parent=i%3==0?102:i%2==0?100UL:101;long date=i%17==0?0:638000000000000000L+i%77;
                    each(new((ulong)(1000+i),parent,name,false,0,0,0,date));
                    string full=Path.Join(root,parent==102?"Denied":parent==100?"a":"a\\child",name);
                    if(!topRows) reference.Add(new(full,name,false,0,date==0?null:new DateTime(date,DateTimeKind.Utc),root,DateTime.UtcNow,true,false));
                }
            },true);
            return index;
        }
        // The reference ends up with 3+110100 rows from X and 3+700 rows from Y.
        VolumeIndex first=Make("X:\\",110100), second=Make("Y:\\",700);
        VolumeIndex[] roots=[first,second];
        foreach(SearchSort sort in new[]{SearchSort.Name,SearchSort.Folder,SearchSort.Modified}) foreach(bool descending in new[]{false,true})
        {
            SearchRequest request=new("*",sort,descending,0,300);
            // Denied paths are dropped from the expected set because Find is given predicates that
            // reject them, not because the index omits them.
            NameHit[] expected=[..reference.Where(h=>!h.Path.Contains("Denied",StringComparison.OrdinalIgnoreCase)).OrderBy(h=>h,Comparer<NameHit>.Create((a,b)=>SearchPageBuilder.Compare(a,b,request)))];
            NameResults first300=IndexSearch.Find(roots,request,p=>!p.Contains("Denied",StringComparison.OrdinalIgnoreCase),"ready",default,p=>!p.Contains("Denied",StringComparison.OrdinalIgnoreCase));
            Check(first300.Hits.Select(h=>h.Path).SequenceEqual(expected.Take(300).Select(h=>h.Path)),$"{sort} {descending} first page matches an independently sorted eligible set");
            // The second page resumes from the first page's opaque cursor, so it must yield
            // exactly rows 300-599 of the expected order.
            NameResults next300=IndexSearch.Find(roots,request with{Offset=300,PageCursor=first300.PageCursor},p=>!p.Contains("Denied",StringComparison.OrdinalIgnoreCase),"ready",default,p=>!p.Contains("Denied",StringComparison.OrdinalIgnoreCase));
            Check(first300.PageCursor.Length>0&&first300.PageCursor.Length<=2048&&next300.Hits.Select(h=>h.Path).SequenceEqual(expected.Skip(300).Take(300).Select(h=>h.Path)),"opaque ordered continuation resumes without losing equal names/dates or denied matches");
        }
        // These rebuild the same roots and counts with top rows on, so the reference already
        // filled above still describes them.
        VolumeIndex[] topSmall=[Make("X:\\",110100,true),Make("Y:\\",700,true)];
        foreach(SearchSort sort in new[]{SearchSort.Name,SearchSort.Modified,SearchSort.Relevance,SearchSort.Folder}) foreach(bool descending in new[]{false,true})
        {
            SearchRequest request=new("*",sort,descending,0,300);
            // With a match-all pattern, Relevance is expected to order like ascending Name.
            SearchRequest effective=sort==SearchSort.Relevance?request with{Sort=SearchSort.Name,Descending=false}:request;
            NameHit[] expected=[..reference.Where(h=>!h.Path.Contains("Denied",StringComparison.OrdinalIgnoreCase)).OrderBy(h=>h,Comparer<NameHit>.Create((a,b)=>SearchPageBuilder.Compare(a,b,effective)))];
            NameResults firstPage=IndexSearch.Find(topSmall,request,Allow,"ready",default,Allow);
            NameResults secondPage=IndexSearch.Find(topSmall,request with{Offset=300},Allow,"ready",default,Allow);
            // A page far in at offset 20000 must still report HasMore, since X alone has far more
            // eligible rows.
            NameResults far=IndexSearch.Find(topSmall,request with{Offset=20000},Allow,"ready",default,Allow);
            Check(firstPage.Hits.Concat(secondPage.Hits).Select(h=>h.Path).SequenceEqual(expected.Take(600).Select(h=>h.Path))&&far.Hits.Select(h=>h.Path).SequenceEqual(expected.Skip(20000).Take(300).Select(h=>h.Path))&&firstPage.HasMore&&far.HasMore,$"top rows {sort} {descending} pages by offset match an independently sorted eligible set");
        }
        Check(topSmall[0].OrderBuilds==0&&topSmall[0].TopRowBuilds>0,"broad Name, date, relevance and Folder pages keep top rows, not whole-drive orders");
        foreach(SearchSort sort in new[]{SearchSort.Name,SearchSort.Folder,SearchSort.Modified}) foreach(bool descending in new[]{false,true})
        {
            // The date window runs from base+1 inclusive to base+77 exclusive, as the expected
            // filter shows. Since dates are base+i%77, rows with i%77==0 (base+0) and zero-dated
            // rows fall outside.
            SearchRequest filtered=new("*.*",sort,descending,0,300){Folder="X:\\",Kind=SearchKind.Files,ModifiedFromUtc=new DateTime(638000000000000001,DateTimeKind.Utc),ModifiedUntilUtc=new DateTime(638000000000000077,DateTimeKind.Utc)};
            NameHit[] expected=[..reference.Where(h=>h.Root=="X:\\"&&!h.IsDirectory&&h.ModifiedUtc is {Ticks:>=638000000000000001}and{Ticks:<638000000000000077}&&!h.Path.Contains("Denied",StringComparison.OrdinalIgnoreCase)).OrderBy(h=>h,Comparer<NameHit>.Create((a,b)=>SearchPageBuilder.Compare(a,b,filtered)))];
            NameResults firstPage=IndexSearch.Find(roots,filtered,Allow,"ready",default,Allow);
            NameResults secondPage=IndexSearch.Find(roots,filtered with{Offset=300,PageCursor=firstPage.PageCursor},Allow,"ready",default,Allow);
            Check(firstPage.Hits.Concat(secondPage.Hits).Select(h=>h.Path).SequenceEqual(expected.Take(600).Select(h=>h.Path)),$"broad scoped/date/kind {sort} {descending} filters before ordering and eligible paging");
        }
        long ordersBefore=first.OrderBuilds;
        // Adds a new file "_new" under directory 100, then gives it a date above every base+i%77,
        // so it must lead the newest-first page without any base order being rebuilt.
        first.Apply(new UsnEntry(999999,100,"_new",false,256,0,0,0));
        first.RepairModified(999999,638000000000009999);
        NameResults pending=IndexSearch.Find(roots,new("*",SearchSort.Modified,true,0,300),Allow,"ready",default,Allow);
        Check(pending.Hits[0].Name=="_new"&&first.OrderBuilds==ordersBefore,"journal and date overlay merge without rebuilding base orders");
        NameResults ordered=IndexSearch.Find(roots,new("*",SearchSort.Name,true,0,300),Allow,"ready",default,Allow);
        // The cursor is Base64 of JSON. Two copies are damaged, one with Positions nulled and one
        // with its first entry nulled, and plain non-Base64 text is added as a third bad cursor.
        var cursor=System.Text.Json.Nodes.JsonNode.Parse(Convert.FromBase64String(ordered.PageCursor))!;
        cursor["Positions"]=null; string missing=Convert.ToBase64String(Encoding.UTF8.GetBytes(cursor.ToJsonString()));
        cursor=System.Text.Json.Nodes.JsonNode.Parse(Convert.FromBase64String(ordered.PageCursor))!;
        cursor["Positions"]![0]=null; string malformed=Convert.ToBase64String(Encoding.UTF8.GetBytes(cursor.ToJsonString()));
        foreach(string bad in new[]{missing,malformed,"not-base64"})
        {
            NameResults expired=IndexSearch.Find(roots,new("*",SearchSort.Name,true,300,300){PageCursor=bad},Allow,"ready",default,Allow);
            Check(expired.RevisionExpired,"malformed raw engine cursor expires without throwing or skipping rows");
        }
        // Another journal entry changes the index after the cursor was issued, so reusing that
        // cursor must report expiry.
        first.Apply(new UsnEntry(999998,100,"another",false,256,0,0,0));
        NameResults expiredOrder=IndexSearch.Find(roots,new("*",SearchSort.Name,true,300,300){PageCursor=ordered.PageCursor},Allow,"ready",default,Allow);
        Check(expiredOrder.RevisionExpired,"a changed journal expires an earlier ordered cursor");

        ordersBefore=first.OrderBuilds;
        first.Apply(new UsnEntry(999996,100,"new-owned-group",true,256,0,0,0));
        IndexSearch.Find(roots,new("*",SearchSort.Name,true,0,300),Allow,"ready",default,Allow);
        Check(first.OrderBuilds==ordersBefore,"creating a new directory merges its overlay without rebuilding unchanged base paths");
        bool collected=false;
        Action collect=()=>first.Apply(new UsnEntry(999997,100,"concurrent",false,256,0,0,0));
        // The second predicate runs an Apply on another task and waits up to 1000 ms. If Find held
        // the index lock while calling it, the Apply would block, the wait would fail and the
        // check below would fail. Each call retries until one succeeds.
        IndexSearch.Find(roots,new("*",SearchSort.Modified,true,0,300),p=>!p.Contains("Denied",StringComparison.OrdinalIgnoreCase),"ready",default,p=>
        {
            if(!collected) collected=Task.Run(collect).Wait(1000);
            return !p.Contains("Denied",StringComparison.OrdinalIgnoreCase);
        });
        Check(collected,"access checks hold no index collection lock");
        // 256L<<20 is 256 MiB.
        Check(SearchOrderCache.Bytes<=256L<<20,"retained and construction reservations stay within the shared budget");
        // Asks for offset 99999 on X alone. Results are capped at a total of 100000, so exactly
        // one row remains and the page must end with no cursor.
        NameResults empty=IndexSearch.Find([first],new("*",SearchSort.Name,false,99999,300),_=>true,"ready",default,_=>true);
        Check(empty.Hits.Length==1&&!empty.HasMore&&empty.PageCursor.Length==0&&empty.Total==100000&&empty.TotalCapped&&empty.State.Contains("limit reached"),"the final bounded page labels its limit and cannot loop back onto itself");
        File.WriteAllText(Path.Combine(runtime,"broad-search-result.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=true,checks,finishedUtc=DateTime.UtcNow,cacheBytes=SearchOrderCache.Bytes}));
        Console.WriteLine($"PASS {checks} broad Search checks.");
    }

    /// <summary>
    /// Access predicate shared by the checks: any path containing "Denied", in any case, is treated
    /// as not allowed.
    /// </summary>
    internal static bool Allow(string path)=>!path.Contains("Denied",StringComparison.OrdinalIgnoreCase);
}
