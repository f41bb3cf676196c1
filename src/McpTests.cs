/*
 * Tests the stdio MCP server end to end by writing JSON-RPC lines into in-memory streams and
 * parsing each newline-separated reply back into JSON. RunAsync builds servers around stub level
 * providers and stub handlers. Captured locals such as `allowed` and `called` are reassigned
 * between exchanges, so the order of the steps matters. A local Check counts passes and throws on
 * the first failure, and that one delegate is handed to the data, folder-use and configuration
 * helpers. All work happens in a random subfolder of the runtime folder, which is removed at the
 * end.
 */
using System.Text;
using System.Text.Json;

namespace BrariVo;

internal static class McpTests
{
    /// <summary>
    /// Handshake request with id 1; the reply must echo the same protocolVersion and advertise
    /// tools. Ready has no id, so it is a notification and must produce no reply line at all.
    /// </summary>
    internal const string Initialize =
        """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"brarivo-tests","version":"1"}}}""";
    internal const string Ready = """{"jsonrpc":"2.0","method":"notifications/initialized"}""";

    /// <summary>
    /// The servers read the level through a delegate on every request, so assigning `allowed`
    /// between Exchange calls changes the gate without building a new server. `called` accumulates
    /// across all steps, so each later count check depends on every call made before it.
    /// </summary>
    internal static async Task RunAsync(string runtime)
    {
        int checks = 0;
        // Only passing checks are counted. A failure throws at once, so the result file and the
        // PASS line are reached only when every check has held.
        void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("MCP test: " + description);
            checks++;
        }
        // The first 8 hex digits of a fresh GUID keep parallel or leftover runs from sharing a
        // folder.
        string work = Path.Combine(runtime, "mcp-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            McpLevel allowed = McpLevel.Nothing;
            int called = 0;
            // The stub handler stands in for metadata access: it counts every call that gets past
            // the server's level gate and answers a fixed object.
            McpServer server = new(() => allowed, (_, _, _) =>
            {
                called++;
                return Task.FromResult<object>(new { ok = true });
            });
            // One stream carries three lines, the first ending in CRLF and the others in LF. Only
            // initialize and tools/list carry ids, so exactly two replies are expected.
            var first = await Exchange(server, Initialize + "\r\n" + Ready + "\n" +
                Rpc(2, "tools/list") + "\n");
            Check(first.Length == 2, "initialize and tools/list answer; initialized notification is silent");
            Check(first[0].GetProperty("result").GetProperty("protocolVersion").GetString() == "2025-06-18",
                "protocol revision is negotiated");
            Check(first[0].GetProperty("result").GetProperty("capabilities").TryGetProperty("tools", out _),
                "tools capability is advertised");
            Check(server.ClientName == "brarivo-tests",
                "the client's own name is kept, to show the user beside its requests");
            var toolsReply = first[1].GetProperty("result").GetProperty("tools");
            // The count of 12 Read-level tools is fixed here, so adding a Read tool or moving one
            // to another level also means changing this number.
            Check(toolsReply.GetArrayLength() == McpTools.Catalog.Length &&
                McpTools.Catalog.Count(t => t.Level == McpLevel.Read) == 12,
                "every tool is listed, the twelve Read tools among them");
            // For each listed tool, checks its schema shape, its read-only annotation and its
            // description, then calls it while the level is Nothing.
            foreach (JsonElement tool in toolsReply.EnumerateArray())
            {
                string name = tool.GetProperty("name").GetString()!;
                JsonElement schema = tool.GetProperty("inputSchema");
                // additionalProperties must be the JSON literal false, not an object, so any
                // undeclared argument is rejected by schema.
                Check(schema.GetProperty("type").GetString() == "object" &&
                    schema.GetProperty("additionalProperties").ValueKind == JsonValueKind.False,
                    "each tool has a closed object input schema");
                JsonElement properties = schema.GetProperty("properties");
                Check(schema.GetProperty("required").EnumerateArray().All(required =>
                    properties.TryGetProperty(required.GetString()!, out _)),
                    "required keys exist in properties");
                foreach (JsonProperty p in properties.EnumerateObject())
                    Check(p.Value.GetProperty("type").GetString() is "string" or "integer" or "number" or "boolean" or "object" or "array",
                        "schema fields have valid JSON types");
                // open_brarivo is the one See tool that changes the window, so it alone among See
                // tools must not claim to be read-only.
                McpLevel need = McpTools.Find(name).Level;
                // && binds tighter than ||, so this reads as Read, or See when the name is not
                // open_brarivo. For example, a See tool named get_view must say true, while
                // open_brarivo and every Arrange tool must say false.
                Check(tool.GetProperty("annotations").GetProperty("readOnlyHint").GetBoolean() ==
                    (need == McpLevel.Read || need == McpLevel.See && name != "open_brarivo"),
                    "read and see tools declare read-only behavior; window changes do not");
                // A non-Read tool at level Arrange must have the text "Needs Arrange" in its
                // description, because the enum name is concatenated as is.
                Check(need == McpLevel.Read || tool.GetProperty("description").GetString()!.Contains("Needs " + need),
                    "window tools say which level they need");
                // Arguments are empty here, yet the reply must be a result with isError rather
                // than a JSON-RPC error, so the refusal is checked before the arguments are
                // validated.
                var refused = (await Exchange(server, CallRequest(name, new { }) + "\n")).Single();
                Check(refused.GetProperty("result").GetProperty("isError").GetBoolean() &&
                    refused.GetRawText().Contains("not allowed yet"),
                    "every tool is refused while nothing is allowed");
            }
            // No call made during the loop may reach the handler, so the counter is still at zero.
            Check(called == 0, "disabled calls never reach metadata access");
            allowed = McpLevel.Read;
            // With Read allowed, a Read tool passes the gate, so called becomes 1.
            var enabled = (await Exchange(server, CallRequest("brarivo_info", new { }) + "\n")).Single();
            Check(enabled.GetProperty("result").GetProperty("isError").GetBoolean() == false && called == 1,
                "enabled calls reach metadata access");
            // open_brarivo is checked against the level inside the server itself, so with only Read
            // allowed the handler count stays at one and the error names "See".
            var noWindow = (await Exchange(server, CallRequest("open_brarivo", new { }) + "\n")).Single();
            // The error text is parsed out of the tool result and must contain the quoted level
            // name "See".
            Check(noWindow.GetProperty("result").GetProperty("isError").GetBoolean() &&
                McpTests.ToolErrorText(noWindow).Contains("\"See\"") && called == 1,
                "open_brarivo above the allowed level is refused here, naming the level to ask for");
            // get_view and switch_tab both reach the stub handler even at Read, so called goes
            // from 1 to 3. Their replies are not inspected.
            await Exchange(server, CallRequest("get_view", new { }) + "\n" +
                CallRequest("switch_tab", new { tab = "x" }) + "\n");
            Check(called == 3, "window tools are left to the window, which decides from its own setting");
            // This second server's handler always throws McpRefusal with the closed-window
            // message. It shares the same `allowed` variable, so the level changes below apply to
            // both servers.
            McpServer without = new(() => allowed, (_, _, _) => throw new McpRefusal(
                "BrariVo is not open. Call open_brarivo to start it, or ask the user to open it."));
            // Like the first server, each new server gets the handshake before its tool calls.
            await Exchange(without, Initialize + "\n" + Ready + "\n");
            // At Read, switch_tab is refused by the level check with "Arrange" named, so the
            // handler's closed-window message is never produced.
            Check(ToolErrorText((await Exchange(without, CallRequest("switch_tab", new { tab = "x" }) + "\n")).Single())
                .Contains("\"Arrange\""),
                "with the window closed, a tool above the level is refused naming the level, which comes first");
            allowed = McpLevel.Arrange;
            // Once Arrange is allowed, the handler's McpRefusal message must come back verbatim as
            // the tool's error text.
            Check(McpTests.ToolErrorText((await Exchange(without, CallRequest("switch_tab", new { tab = "x" }) + "\n")).Single()) ==
                "BrariVo is not open. Call open_brarivo to start it, or ask the user to open it.",
                "at the level, a closed window says how to open it");
            allowed = McpLevel.Nothing;
            // Both a Read tool and a window tool are refused after revocation, and called stays at
            // 3.
            var revoked = await Exchange(server, CallRequest("brarivo_info", new { }) + "\n" +
                CallRequest("get_view", new { }) + "\n");
            Check(revoked.All(reply =>
                reply.GetProperty("result").GetProperty("isError").GetBoolean()) && called == 3,
                "revocation affects an existing server's next request, window tools included");

            // Expected replies in order: {oops} gives a parse error (0); the string id with an
            // escaped newline is answered (1); missing with id 77 gives -32601 (2); missing
            // without an id is a notification and stays silent; [] (3), null (4), a null id (5), a
            // fractional id (6) and a line of 65,537 bytes, one more than 64 KiB (7), are each
            // rejected; the final ping has no trailing newline and is answered at end of input
            // (8).
            var framed = await Exchange(server,
                "{oops}\n" + Rpc("string\nÅ", "ping") + "\r\n" +
                """{"jsonrpc":"2.0","method":"missing","id":77}""" + "\n" +
                """{"jsonrpc":"2.0","method":"missing"}""" + "\n[]\nnull\n" +
                """{"jsonrpc":"2.0","method":"ping","id":null}""" + "\n" +
                """{"jsonrpc":"2.0","method":"ping","id":1.5}""" + "\n" +
                new string('x', 65_537) + "\n" + Rpc(98, "ping"));
            Check(framed.Length == 9, "framing recovers after bad lines and consumes EOF; notifications are silent");
            Check(ErrorCode(framed[0]) == -32700 &&
                framed[0].GetProperty("id").ValueKind == JsonValueKind.Null,
                "malformed JSON gives a parse error with null id");
            Check(framed[1].GetProperty("id").GetString() == "string\nÅ",
                "escaped newlines and UTF-8 string IDs are preserved");
            Check(ErrorCode(framed[2]) == -32601 && framed[2].GetProperty("id").GetInt32() == 77,
                "unknown methods give -32601 and preserve numeric IDs");
            // Skip(3).Take(5) picks replies 3 through 7: the batch, null, null id, 1.5 id and
            // oversized line.
            Check(framed.Skip(3).Take(5).All(reply => ErrorCode(reply) == -32600),
                "batches, null, invalid IDs and oversized lines are rejected");
            Check(framed[^1].GetProperty("id").GetInt32() == 98,
                "valid message after oversized frame succeeds");

            allowed = McpLevel.Read;
            // The request is built from bytes because a C# string cannot carry 0xFF, a byte that
            // never occurs in valid UTF-8. It sits inside the id string and is followed by a valid
            // ping with id 99.
            using (MemoryStream invalidUtf8A = new())
            {
                invalidUtf8A.Write(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"ping\",\"id\":\""));
                invalidUtf8A.WriteByte(0xFF);
                invalidUtf8A.Write(Encoding.UTF8.GetBytes("\"}\n" + Rpc(99, "ping") + "\n"));
                invalidUtf8A.Position = 0;
                using MemoryStream invalidUtf8Out = new();
                // Writes straight to the streams here instead of using Exchange, and discards the
                // log through TextWriter.Null.
                await server.RunAsync(invalidUtf8A, invalidUtf8Out, TextWriter.Null, CancellationToken.None);
                string[] replies = Encoding.UTF8.GetString(invalidUtf8Out.ToArray())
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                using JsonDocument parseError = JsonDocument.Parse(replies[0]);
                Check(replies.Length == 2 && ErrorCode(parseError.RootElement) == -32700,
                    "invalid UTF-8 is rejected without ending the stream");
            }

            var unpaired = await Exchange(server,
                "{\"jsonrpc\":\"2.0\",\"method\":\"ping\",\"id\":\"\\uD800\"}\n" + Rpc(100, "ping") + "\n");
            Check(unpaired.Length == 2 && ErrorCode(unpaired[0]) == -32700,
                "unpaired surrogate is rejected without ending the stream");

            // Each request has exactly one problem: an unknown tool, a limit of 201, an unknown
            // sort value, an undeclared argument, pid 0, or depth given as a string. Every one
            // must be a -32602 protocol error, not a tool result.
            string[] invalidCalls =
            [
                CallRequest("does_not_exist", new { }),
                CallRequest("search_files", new { query = "x", limit = 201 }),
                CallRequest("list_processes", new { sort = "bad" }),
                CallRequest("brarivo_info", new { unexpected = true }),
                CallRequest("process_details", new { pid = 0 }),
                CallRequest("folder_sizes", new { folder = "x", depth = "two" })
            ];
            foreach (string request in invalidCalls)
            {
                JsonElement reply = (await Exchange(server, request + "\n")).Single();
                Check(ErrorCode(reply) == -32602, "unknown tool or invalid schema arguments are rejected");
            }

            // 196,608 copies of a two-byte character come to 393,216 UTF-8 bytes before any JSON
            // escaping. The reply must be marked as an error and must stay within 512 × 1024 =
            // 524,288 bytes in UTF-8.
            McpServer oversized = new(() => McpLevel.Read, (_, _, _) =>
                Task.FromResult<object>(new { text = new string('Å', 196_608) }));
            await Exchange(oversized, Initialize + "\n" + Ready + "\n");
            JsonElement bounded = (await Exchange(oversized, CallRequest("brarivo_info", new { }) + "\n")).Single();
            Check(bounded.GetProperty("result").GetProperty("isError").GetBoolean() &&
                Encoding.UTF8.GetByteCount(bounded.GetRawText()) <= 512 * 1024,
                "UTF-8 reply bytes are bounded and oversize answers have an explicit error");
            // 40,000 one-letter strings come to about 160 KB of text, under the tool cap, but
            // escaping their quotes inside the envelope takes the reply past 512 KiB.
            McpServer escaped = new(() => McpLevel.Read, (_, _, _) =>
                Task.FromResult<object>(Enumerable.Repeat("a", 40_000).ToArray()));
            await Exchange(escaped, Initialize + "\n" + Ready + "\n");
            JsonElement grown = (await Exchange(escaped, CallRequest("brarivo_info", new { }) + "\n")).Single();
            // CallRequest always uses id 10, so the raw id "10" shows the error answers the same
            // request, not a separate message.
            Check(grown.GetProperty("id").GetRawText() == "10" && grown.GetProperty("result").GetProperty("isError").GetBoolean(),
                "an answer that escaping takes past the limit is an explicit error for the same request");

            // The handler flips `deliver`, so the level is Read when the call starts and Nothing
            // once the handler has returned. The reply must be refused and must not carry the
            // handler's text, which shows the level is checked again after the handler runs.
            bool deliver = true;
            McpServer boundary = new(() => deliver ? McpLevel.Read : McpLevel.Nothing,
                (_, _, _) =>
                {
                    deliver = false;
                    return Task.FromResult<object>(new { text = "must_not_deliver" });
                });
            await Exchange(boundary, Initialize + "\n" + Ready + "\n");
            var disabledAtBoundary = (await Exchange(boundary, CallRequest("brarivo_info", new { }) + "\n")).Single();
            Check(disabledAtBoundary.GetProperty("result").GetProperty("isError").GetBoolean() &&
                !disabledAtBoundary.GetRawText().Contains("must_not_deliver"),
                "revocation during a query prevents delivery");

            // McpServer reads the settings file directly while UserSettings.Load goes through the
            // settings model. Each of the following cases checks that the two agree.
            Check(!McpServer.IsEnabled(work) && !UserSettings.Load(work).McpEnabled,
                "missing settings defaults to off");
            // A version-4 file has no MCP fields at all, and both readers must treat it as off.
            File.WriteAllText(Path.Combine(work, "settings.json"), "{\"Version\":4}");
            Check(!McpServer.IsEnabled(work) && !UserSettings.Load(work).McpEnabled,
                "old settings default to off without a migration bump");
            // A version-9 file with only the boolean switch must map to Read in both readers.
            File.WriteAllText(Path.Combine(work, "settings.json"), "{\"Version\":9,\"McpEnabled\":true}");
            Check(McpServer.LevelFrom(work) == McpLevel.Read && UserSettings.Load(work).McpLevel == McpLevel.Read,
                "an on switch from before levels reads as Read, in the MCP process and after migration");
            var levels = UserSettings.Load(work);
            levels.McpLevel = McpLevel.Arrange;
            levels.Save(work);
            // Saving Arrange must also leave the legacy McpEnabled flag true, and saving Nothing
            // below must turn it false.
            Check(McpServer.LevelFrom(work) == McpLevel.Arrange &&
                UserSettings.Load(work) is { McpLevel: McpLevel.Arrange, McpEnabled: true },
                "opt-in persists, with the old switch kept in step");
            levels.McpLevel = McpLevel.Nothing;
            levels.Save(work);
            Check(!McpServer.IsEnabled(work) && !UserSettings.Load(work).McpEnabled,
                "persisted opt-out is immediately read");
            // 99 is not a defined level, so the level reader must fall back to Nothing even though
            // McpEnabled is true.
            File.WriteAllText(Path.Combine(work, "settings.json"), "{\"Version\":10,\"McpLevel\":99,\"McpEnabled\":true}");
            Check(McpServer.LevelFrom(work) == McpLevel.Nothing,
                "an unknown level fails closed");
            File.WriteAllText(Path.Combine(work, "settings.json"), "{");
            Check(!McpServer.IsEnabled(work), "corrupt settings fail closed");
            // 1,048,577 bytes is one byte more than 1 MiB.
            File.WriteAllText(Path.Combine(work, "settings.json"), new string('x', 1024 * 1024 + 1));
            Check(!McpServer.IsEnabled(work), "oversized settings fail closed");
            // Each of these groups writes its own fixtures under the work folder and reports
            // through the same Check, so a failure in any group aborts the whole run.
            await DataChecks(work, Check);
            await FolderUseChecks(Path.Combine(work, "folder-use"), Check);
            await FolderUseTests.McpFilesAsync(work, Check);
            ConfigurationChecks(Check);

            // Reached only when every check before it has passed, so the file records a full pass
            // and the count of checks.
            File.WriteAllText(Path.Combine(runtime, "mcp-test-result.json"),
                JsonSerializer.Serialize(new { ok = true, checks, whenUtc = DateTime.UtcNow }));
            Console.WriteLine($"PASS {checks} MCP checks.");
        }
        finally
        {
            // Both paths are made absolute first, and the recursive delete runs only when the work
            // folder exists and Paths.Under accepts it as lying under runtime.
            string fullWork = Path.GetFullPath(work), full = Path.GetFullPath(runtime);
            if (Directory.Exists(fullWork) && Paths.Under(fullWork, full)) Directory.Delete(fullWork, true);
        }
    }

    /// <summary>
    /// Tests folder_use against real McpData, with the level read from settings.json in this
    /// folder, so saving settings changes what the server allows. There are 6 named entries and 55
    /// extras, 61 in total; the entry under the runtime folder is hidden, which leaves 60 rows that
    /// can be shown.
    /// </summary>
    private static async Task FolderUseChecks(string runtime, Action<bool, string> check)
    {
        DateTime last = DateTime.UtcNow.AddHours(-2);
        // Every entry gets the same LastUtc two hours back, so a returned date can be compared
        // exactly with `last`.
        FolderUseEntry folder(string path, int opens, double score) => new() { Folder = path, Opens = opens, Score = score, LastUtc = last };
        UserSettings settings = new()
        {
            FolderUse = new()
            {
                folder(@"C:\Work", 20, 20),
                folder(@"C:\Workshop", 18, 18),
                folder(@"C:\Work\Zulu", 15, 1),
                folder(@"C:\Work\A\Deep", 6, 25),
                folder(@"C:\Work\B", 3, 2),
                folder(Path.Combine(runtime, "private"), 100, 100)
            }
        };
        settings.FolderUse.AddRange(Enumerable.Range(0, 55).Select(i => folder($@"C:\Extra\{i:00}", 1, 1)));
        // The first save keeps the default level, which the refusal check below requires to be
        // Nothing.
        settings.Save(runtime);
        string settingsFile = Path.Combine(runtime, "settings.json");
        McpServer server = new(() => McpServer.LevelFrom(runtime), new McpData(runtime).CallAsync);
        await Exchange(server, Initialize + "\n" + Ready + "\n");

        // Reply returns the raw JSON-RPC reply. Call also checks that it is not an error, then
        // parses the tool's text content and clones the root, because the document is disposed on
        // return.
        async Task<JsonElement> Reply(object args) =>
            (await Exchange(server, CallRequest("folder_use", args) + "\n")).Single();

        async Task<JsonElement> Call(object args)
        {
            var reply = await Reply(args);
            var result = reply.GetProperty("result");
            check(!result.GetProperty("isError").GetBoolean(), "folder_use answers at Read");
            using var document = JsonDocument.Parse(result.GetProperty("content")[0].GetProperty("text").GetString()!);
            return document.RootElement.Clone();
        }

        var refused = await Reply(new { });
        check(McpTests.ToolErrorText(refused) ==
            "MCP clients are not allowed yet. In BrariVo, menu → MCP…, the user chooses what MCP clients may do; ask them.",
            "folder_use is refused while Nothing is allowed");
        settings.McpLevel = McpLevel.Read;
        settings.Save(runtime);

        // Snapshot of the settings bytes taken before any read call, compared below to show
        // folder_use writes nothing back.
        byte[] before = File.ReadAllBytes(settingsFile);
        JsonElement defaultRead = await Call(new { });
        // With no limit, 50 of the 60 visible rows come back marked truncated. C:\Work (20 opens)
        // leads because the private folder (100 opens) has been dropped before ordering.
        check(defaultRead.GetProperty("countFolderUse").GetBoolean() &&
            defaultRead.GetProperty("folders").GetArrayLength() == 50 &&
            defaultRead.GetProperty("truncated").GetBoolean() &&
            defaultRead.GetProperty("folders")[0].GetProperty("folder").GetString() == @"C:\Work",
            "folder_use defaults to 50 and excludes private runtime folders before ordering");

        JsonElement boundary = await Call(new { limit = 300 });
        // At limit 300, all 60 visible rows fit, so truncated is false; 301 is rejected as invalid
        // arguments.
        check(boundary.GetProperty("folders").GetArrayLength() == 60 &&
            !boundary.GetProperty("truncated").GetBoolean() &&
            ErrorCode(await Reply(new { limit = 301 })) == -32602,
            "folder_use accepts up to 300 rows");

        // The filter "c:/WORK/" differs in case and separators. It matches Zulu, A\Deep and B but
        // neither C:\Work itself nor C:\Workshop. Ordered by opens that gives Zulu (15), A\Deep
        // (6), B (3), and limit 2 cuts off B, so truncated is true.
        JsonElement limited = await Call(new { under = "c:/WORK/", limit = 2 });
        JsonElement[] rows = limited.GetProperty("folders").EnumerateArray().ToArray();
        JsonElement lastOpened = rows[0].GetProperty("lastUtc");
        // Expected warmth is null for Zulu (score 1) and exactly 1 for A\Deep (score 25), and
        // lastUtc must be written in UTC with a trailing Z.
        check(rows.Length == 2 && limited.GetProperty("truncated").GetBoolean() &&
            rows[0].GetProperty("folder").GetString() == @"C:\Work\Zulu" &&
            rows[0].GetProperty("opens").GetInt32() == 15 &&
            lastOpened.GetDateTime() == last && lastOpened.GetString()!.EndsWith('Z') &&
            rows[0].GetProperty("warmth").ValueKind == JsonValueKind.Null &&
            rows[1].GetProperty("folder").GetString() == @"C:\Work\A\Deep" &&
            rows[1].GetProperty("warmth").GetSingle() == 1,
            "under matches strict descendants before limiting, and rows have direct counts, UTC dates and fading warmth");
        check(File.ReadAllBytes(settingsFile).SequenceEqual(before),
            "folder_use leaves the saved counts byte-for-byte unchanged");

        // With counting off, saved entries are still in the file but must not be shown, and
        // fieldsUnavailable has to say why.
        settings.CountFolderUse = false;
        settings.Save(runtime);
        JsonElement off = await Call(new { });
        check(!off.GetProperty("countFolderUse").GetBoolean() &&
            off.GetProperty("folders").GetArrayLength() == 0 &&
            off.GetProperty("fieldsUnavailable").GetString()!.Contains("turned off"),
            "turning folder use off hides saved counts and explains why");
        // Counting is back on but the list is empty, so the answer is zero rows without that
        // explanation being required.
        settings.CountFolderUse = true;
        settings.FolderUse.Clear();
        settings.Save(runtime);
        JsonElement none = await Call(new { });
        check(none.GetProperty("countFolderUse").GetBoolean() &&
            none.GetProperty("folders").GetArrayLength() == 0,
            "forgotten counts give no rows with counting on");
    }

    /// <summary>
    /// Tests the data tools through tools/call, against stub process, network and index providers
    /// and against scan and history databases built here. It also checks that private runtime files
    /// never show up and that the databases are not written.
    /// </summary>
    private static async Task DataChecks(string runtime, Action<bool, string> check)
    {
        DateTime started = DateTime.UtcNow.AddHours(-1);
        // Process 4242 has no path, start time or memory figures, while this test's own process
        // has full details. processStarted gives a start time only for the own pid.
        McpData data = new(runtime,
            () =>
            [
                new ProcessObservation(Environment.ProcessId, 4, "fixture.exe",
                    @"C:\Fixture\fixture.exe", started, 123, 4096, false, true, true, null, true),
                new ProcessObservation(4242, 0, "unknown.exe", null, null, 0, 0, false, false, false, null, false)
            ],
            () =>
            [
                new NetworkObservation(Environment.ProcessId, "TCP", "127.0.0.1", 1234, "203.0.113.1", 443,
                    "Established", DateTime.UtcNow, 0, 0, null),
                new NetworkObservation(4242, "UDP", "0.0.0.0", 5353, "", 0, "Bound", DateTime.UtcNow, 0, 0, null)
            ],
            () => IndexServiceState.NotInstalled,
            processStarted: pid => pid == Environment.ProcessId ? started : null);
        McpServer server = new(() => McpLevel.Read, data.CallAsync);
        await Exchange(server, Initialize + "\n" + Ready + "\n");
        async Task<JsonElement> Call(string name, object arguments)
        {
            JsonElement reply = (await Exchange(server, CallRequest(name, arguments) + "\n")).Single();
            check(!reply.TryGetProperty("error", out _) &&
                !reply.GetProperty("result").GetProperty("isError").GetBoolean(), name + " executes through tools/call");
            using var document = JsonDocument.Parse(reply.GetProperty("result").GetProperty("content")[0]
                .GetProperty("text").GetString()!);
            return document.RootElement.Clone();
        }
        // The root has spaces, quote, percent and bang characters, plus a random suffix so no
        // earlier scan or history can match it.
        string root = @"C:\Mcp fixture_!%'" + Guid.NewGuid().ToString("N")[..8];
        // These first two calls run before any cache or history exists for the root, so both must
        // return empty lists.
        JsonElement empty = await Call("folder_sizes", new { path = root, depth = 1 });
        check(empty.GetProperty("folders").GetArrayLength() == 0 &&
            empty.GetProperty("note").GetString()!.Contains("scan", StringComparison.OrdinalIgnoreCase),
            "missing scan is explicit");
        JsonElement noHistory = await Call("recent_changes", new { path = root, minutes = 60 });
        check(noHistory.GetProperty("changes").GetArrayLength() == 0,
            "missing history has no invented events");

        // The cache file name comes from DiskCacheIdentity.For(root), which is how the tool finds
        // the scan for this root.
        string cache = Path.Combine(runtime, "roots", DiskCacheIdentity.For(root) + ".sqlite");
        DateTime now = DateTime.UtcNow;
        // 250 files of 1 to 250 bytes. With the nested 1,000-byte file and the two 99,999-byte
        // private entries added below, a correct answer has 251 eligible files.
        List<DiskEntry> entries = Enumerable.Range(0, 250).Select(i => new DiskEntry(0,
            root + $"\\file-{i:D3}.txt", root, $"file-{i:D3}.txt", false, i + 1, now,
            1, i + 1, null)).ToList();
        // These fixtures sort ahead of file-000 on several ranking keys. Tool output
        // must still omit private runtime detail while preserving cached child sizes.
        entries.Add(new DiskEntry(0, root + @"\child", root, "child", true, 0, now, 0, 0, null));
        entries.Add(new DiskEntry(0, root + @"\child\nested.txt", root + @"\child", "nested.txt",
            false, 1000, now, 1, 1000, null));
        entries.Add(new DiskEntry(0, Path.Combine(runtime, "settings.json"), root, "settings.json", false,
            99_999, now, 1, 99_999, null));
        entries.Add(new DiskEntry(0, Path.Combine(runtime, "license.json"), root, "license.json", false,
            99_999, now, 1, 99_999, null));
        // The store is disposed before the byte snapshots below, so what is compared is the
        // finished file.
        using (DiskStore store = new(cache, root))
        {
            store.Import(entries, 1);
            store.FinishSnapshot(1);
        }
        // Private files with sentinel strings are written into runtime so the output check below
        // can show that none of that content leaks.
        new UserSettings { McpEnabled = true }.Save(runtime);
        File.WriteAllText(Path.Combine(runtime, "license.json"), """{"key":"mcp_private_key_sentinel"}""");
        Directory.CreateDirectory(Path.Combine(runtime, "reports"));
        File.WriteAllText(Path.Combine(runtime, "reports", "fixture.txt"), "mcp_private_report_sentinel");
        using (SessionActivityStore history = new(runtime))
        {
            // 250 modified events carry a sentinel detail. The rename's origin path points at
            // runtime settings.json, and the sibling path shares the root's text prefix without
            // being inside it.
            List<WorldActivity> activity = Enumerable.Range(1, 250).Select(i => new WorldActivity(i,
                ActivityKind.Modified, root + $"\\file-{i:D3}.txt", null, now.AddMinutes(-2),
                now.AddTicks(i), "filesystem", "mcp_private_detail_sentinel", null, null)).ToList();
            activity.Add(new WorldActivity(251, ActivityKind.Renamed, root + @"\safe.txt",
                Path.Combine(runtime, "settings.json"), now, now.AddTicks(251), "filesystem", "", null, null));
            activity.Add(new WorldActivity(252, ActivityKind.Modified,
                root + "-other\\sibling.txt", null, now, now.AddTicks(252), "filesystem", "", null, null));
            history.Append("mcp-fixture", activity, root);
        }
        // Write time and bytes of both databases are captured here and compared after all the
        // read-only calls.
        DateTime scanWrite = File.GetLastWriteTimeUtc(cache);
        byte[] cacheBefore = File.ReadAllBytes(cache);
        byte[] historyBefore = File.ReadAllBytes(Path.Combine(runtime, "session-activity.sqlite"));

        // 200 of the 251 eligible files are returned and marked truncated. The first has 1,000
        // bytes, because the 99,999-byte private entries are excluded.
        JsonElement files = await Call("largest_files", new { path_or_drive = root, limit = 200 });
        check(files.GetProperty("files").GetArrayLength() == 200 &&
            files.GetProperty("truncated").GetBoolean(),
            "largest files are bounded and truncation explicit");
        check(files.GetProperty("files")[0].GetProperty("bytes").GetInt64() == 1000,
            "largest files rank by bytes");
        JsonElement folders = await Call("folder_sizes", new { path = root, depth = 2 });
        check(folders.GetProperty("folders").GetArrayLength() <= 200 &&
            folders.GetProperty("truncated").GetBoolean(),
            "folder depth has one total row cap");
        check(folders.GetRawText().Contains("scannedUtc"), "saved scan time is reported");
        JsonElement search = await Call("search_files", new { query = "file", limit = 5 });
        check(search.GetProperty("results").GetArrayLength() <= 5 &&
            search.GetProperty("truncated").GetBoolean() &&
            search.GetProperty("source").GetString()!.Length > 0,
            "name search reports source and cut list");
        JsonElement changes = await Call("recent_changes", new { path = root, minutes = 60 });
        check(changes.GetProperty("changes").GetArrayLength() <= 200 &&
            changes.GetProperty("truncated").GetBoolean(),
            "recent history is bounded and truncation explicit");
        // The sibling path, the rename origin and the sentinel detail must all be absent from the
        // output.
        check(!changes.GetRawText().Contains("sibling.txt") &&
            !changes.GetRawText().Contains("settings.json") &&
            !changes.GetRawText().Contains("mcp_private_detail_sentinel"),
            "history excludes sibling paths, sensitive rename origins and freeform details");
        JsonElement processes = await Call("list_processes", new { sort = "pid", limit = 200 });
        check(processes.GetProperty("processes").GetArrayLength() <= 200, "process list is bounded");
        // Single throws unless exactly one row has pid 4242.
        JsonElement unknown = processes.GetProperty("processes").EnumerateArray()
            .Single(row => row.GetProperty("pid").GetInt32() == 4242);
        check(unknown.GetProperty("workingSet").ValueKind == JsonValueKind.Null &&
            unknown.GetProperty("startedUtc").ValueKind == JsonValueKind.Null &&
            unknown.GetProperty("executablePath").ValueKind == JsonValueKind.Null,
            "unavailable process metadata stays null");
        // A single process snapshot has no earlier sample to measure against, so cpuPercent must
        // be null on every row.
        check(processes.GetProperty("processes").EnumerateArray().All(row =>
            row.GetProperty("cpuPercent").ValueKind == JsonValueKind.Null),
            "one-shot CPU rate stays unknown");
        JsonElement details = await Call("process_details", new { pid = Environment.ProcessId });
        check(details.GetProperty("process").GetProperty("pid").GetInt32() == Environment.ProcessId,
            "process details include own stable native metadata");
        JsonElement connections = await Call("list_connections", new { filter = "TCP", limit = 2 });
        check(connections.GetProperty("connections").GetArrayLength() <= 2,
            "connections filter and limit execute");
        // The cpu sample must be 0 to 100, and topCpu must hold 1 to 5 rows, each with a
        // cpuPercent from 0 to 100.
        JsonElement machine = await Call("machine_performance", new { limit = 5 });
        check(machine.GetProperty("resources").EnumerateArray().Any(r =>
                r.GetProperty("kind").GetString() == "cpu" &&
                r.GetProperty("samples")[0].GetProperty("value").GetDouble() is >= 0 and <= 100) &&
            machine.GetProperty("resources").EnumerateArray().Any(r => r.GetProperty("kind").GetString() == "memory") &&
            machine.GetProperty("topCpu").GetArrayLength() is > 0 and <= 5 &&
            machine.GetProperty("topCpu").EnumerateArray().All(row =>
                row.GetProperty("cpuPercent").GetDouble() is >= 0 and <= 100),
            "machine_performance samples a second: CPU, memory and the busiest programs, bounded");
        JsonElement index = await Call("index_status", new { });
        check(index.TryGetProperty("state", out _), "index status reports installation/running state");
        JsonElement info = await Call("brarivo_info", new { });
        check(info.GetProperty("runtimeFolder").GetString() == Path.GetFullPath(runtime),
            "brarivo_info reports runtime location");
        // Joins the raw outputs of the file, folder, search, history and info calls, so one scan
        // covers all of them for sentinels and private file names.
        string surface = files.GetRawText() + folders.GetRawText() + search.GetRawText() + changes.GetRawText() + info.GetRawText();
        check(!surface.Contains("mcp_private_key_sentinel") && !surface.Contains("mcp_private_report_sentinel") &&
            !surface.Contains("settings.json") && !surface.Contains("license.json"),
            "tool results never expose private runtime data");
        check(File.GetLastWriteTimeUtc(cache) == scanWrite &&
            File.ReadAllBytes(cache).SequenceEqual(cacheBefore) &&
            File.ReadAllBytes(Path.Combine(runtime, "session-activity.sqlite")).SequenceEqual(historyBefore),
            "saved databases remain byte-for-byte unchanged");
        // The root with a quote and comment-style text appended matches no cached root, so zero
        // files must come back.
        JsonElement attempt = await Call("largest_files", new { path_or_drive = root + "' OR 1=1 --", limit = 5 });
        check(attempt.GetProperty("files").GetArrayLength() == 0, "path query is parameterized");
        // int.MaxValue is used as a pid no process has; the answer must be a JSON null.
        JsonElement missing = await Call("process_details", new { pid = int.MaxValue });
        check(missing.GetProperty("process").ValueKind == JsonValueKind.Null,
            "missing process is null, never zero");

        // A second McpData with a running index stub. The fixture search returns one ordinary hit
        // and one in runtime settings.json, and only the ordinary one may survive.
        McpData liveIndex = new(runtime, indexState: () => IndexServiceState.Running,
            indexStatus: () => new IndexReply("status", [], 0, false,
                [new IndexDrive("C:\\", 12, 3, now, "live")], "fixture", "live"),
            indexSearch: (_, _) => new IndexReply("find",
            [
                new IndexHitWire(@"C:\Elsewhere\file.txt", false, 321, now.Ticks),
                new IndexHitWire(Path.Combine(runtime, "settings.json"), false, 999, now.Ticks)
            ],
            2, false, [new IndexDrive("C:\\", 12, 3, now, "live")], "fixture", "live"));
        using JsonDocument emptyArgs = JsonDocument.Parse("{}");
        // CallAsync is called directly here, without the server, so the returned object is
        // serialized with camelCase names to read the same property names the tools/call text
        // uses.
        JsonElement liveStatus = JsonSerializer.SerializeToElement(
            await liveIndex.CallAsync("index_status", emptyArgs.RootElement), new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        // totalFiles must equal the 12 given for the only fixture drive.
        check(liveStatus.GetProperty("running").GetBoolean() &&
            liveStatus.GetProperty("totalFiles").GetInt64() == 12,
            "index status runs against a fixture reply");
        using JsonDocument searchArgs = JsonDocument.Parse("{\"query\":\"file\",\"limit\":5}");
        JsonElement liveFind = JsonSerializer.SerializeToElement(
            await liveIndex.CallAsync("search_files", searchArgs.RootElement), new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        check(liveFind.GetProperty("results").EnumerateArray()
            .Any(row => row.GetProperty("path").GetString() == @"C:\Elsewhere\file.txt") &&
            !liveFind.GetRawText().Contains("settings.json"),
            "index-service search source filters private runtime rows");

        // Built with only the runtime folder, so the process data comes from the real system and
        // must include this test process.
        McpData realProcess = new(runtime);
        using JsonDocument ownArgs = JsonDocument.Parse($"{{\"pid\":{Environment.ProcessId}}}");
        JsonElement own = JsonSerializer.SerializeToElement(
            await realProcess.CallAsync("process_details", ownArgs.RootElement), new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        check(own.GetProperty("process").GetProperty("pid").GetInt32() == Environment.ProcessId,
            "real native process sample finds this test process");
    }

    /// <summary>
    /// The executable path has a space, a non-ASCII letter, a $ sign and an apostrophe, each of
    /// which a careless snippet could mangle.
    /// </summary>
    private static void ConfigurationChecks(Action<bool, string> check)
    {
        const string exe = @"C:\Some folder\Å $foo'\BrariVo.exe";
        using JsonDocument desktop = JsonDocument.Parse(McpConfiguration.ClaudeDesktop(exe));
        // The JSON snippet must parse, and the command must come back as the exact path.
        check(desktop.RootElement.GetProperty("mcpServers").GetProperty("brarivo")
            .GetProperty("command").GetString() == exe, "Claude Desktop path escapes as JSON");
        // In a PowerShell single-quoted string an apostrophe is written '' and $ is not expanded,
        // so the doubled apostrophe shows the path is quoted as a literal.
        check(McpConfiguration.ClaudeCode(exe).Contains("--mcp") &&
            McpConfiguration.ClaudeCode(exe).Contains("''"), "Claude Code snippet quotes a literal PowerShell path");
        // The TOML-style snippet needs the server table and --mcp as its only argument.
        check(McpConfiguration.Codex(exe).Contains("[mcp_servers.brarivo]") &&
            McpConfiguration.Codex(exe).Contains("args = [\"--mcp\"]"), "Codex snippet has stdio MCP config");
    }

    /// <summary>
    /// The id may be a number, a string or null; the serializer escapes control characters such as
    /// newline, so the request always stays on one line.
    /// </summary>
    private static string Rpc(object? id, string method) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method });
    private static string CallRequest(string name, object arguments) => JsonSerializer.Serialize(new
    {
        jsonrpc = "2.0",
        id = 10,
        method = "tools/call",
        @params = new { name, arguments }
    });
    /// <summary>
    /// Returns 0 when there is no error member, so comparing a successful reply with any error code
    /// fails the check.
    /// </summary>
    private static int ErrorCode(JsonElement reply) =>
        reply.TryGetProperty("error", out var error) ? error.GetProperty("code").GetInt32() : 0;
    // Our own envelope round-tripped back out: the tool's refusal comes back as a tool
    // result, so its text is {"error": ...} in there somewhere.
    internal static string ToolErrorText(JsonElement reply)
    {
        // Throws if the first content text is not JSON. Returns an empty string when the parsed
        // text has no error member or that member is null.
        string text = reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
    }

    private static async Task<JsonElement[]> Exchange(McpServer server, string text)
    {
        using MemoryStream input = new(Encoding.UTF8.GetBytes(text));
        using MemoryStream output = new();
        using StringWriter log = new();
        // The input stream ends after the text, so RunAsync returns once the last line is handled,
        // and each Exchange is one complete run of the server.
        await server.RunAsync(input, output, log, CancellationToken.None);
        // Splitting on newline works because every reply is a single line. Removing empty entries
        // drops what follows the last newline, and Clone keeps each element usable after its
        // document is disposed.
        return Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => { using var doc = JsonDocument.Parse(line); return doc.RootElement.Clone(); })
            .ToArray();
    }
}
