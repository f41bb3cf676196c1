/*
 * Checks the folder activation contract as a chain of assertions that stop at the first failure
 * and count passes. The chain covers parsing launch arguments, the bounded queue that ignores
 * repeats, and choosing a window and pane for a folder. It then covers browse-only tab activation
 * and the Explorer launch arguments. The last part runs real named-pipe servers, including one
 * disposed while a dispatch is still waiting. Run blocks on the async body so a synchronous
 * harness can call it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>Folder activation contract. Standard library only so the runtime harness stays independent of NuGet restore.</summary>
internal static class FolderActivationTests
{
 internal static void Run(string runtime)
 {
  // GetAwaiter().GetResult() rethrows the original exception rather than an AggregateException, so
  // a failed check surfaces with its own message.
  RunAsync(runtime).GetAwaiter().GetResult();
 }
 private static async Task RunAsync(string runtime)
 {
  int checks = 0;
  // Throws with the reason on the first false value; otherwise it counts the pass for the summary
  // line at the end.
  void Check(bool value, string why)
  {
   if (!value) throw new InvalidOperationException("Folder activation: " + why);
   checks++;
  }
  ApplicationRequest Parse(params string[] args)
  {
   // Requires both success and a non-null request; with no arguments FirstOrDefault gives null, so
   // the label is just "parse ".
   Check(ApplicationRequest.TryParse(args, out ApplicationRequest r, out string e) && r is not null, "parse " + args.FirstOrDefault());
   return r!;
  }
  // No arguments must give the "open" intent, and the maintenance flag must give an exit request.
  Check(Parse().Intent == "open" && Parse("--quit-for-maintenance").IsExit, "normal and maintenance application launches");
  // The path mixes a percent sequence, non-ASCII letters, an ampersand, spaces, a ".." segment and
  // a trailing separator.
  ApplicationRequest folder = Parse("--open-folder", @"C:\Folder %s\Žąsis & space\..\Child\");
  // Expected result: "Žąsis & space\..\" collapses textually and the trailing separator is
  // dropped, so C:\Folder %s\Žąsis & space\..\Child\ becomes C:\Folder %s\Child, with an empty
  // selection.
  Check(folder.Path == @"C:\Folder %s\Child" && folder.Selection == "", "normalize only lexical physical navigation");
  ApplicationRequest file = Parse("--select", @"C:\Folder %s\a,b.txt");
  // The comma and the percent sequence must stay inside the item name, not split it.
  Check(file.Path == @"C:\Folder %s" && file.Selection == @"C:\Folder %s\a,b.txt", "select derives the parent and never opens the item");
  Check(Parse("--open-folder", @"\\server\share\Folder\").Path == @"\\server\share\Folder", "UNC path retained without network access");
  Check(Parse("--open-folder", @"C:\").Path == @"C:\", "drive root retains its separator");
  // Each entry must fail with a non-null error: empty, relative, drive-relative, root-relative,
  // shell and GUID namespaces, a file URI, device paths, a control character, a wildcard, a stream
  // colon, a server without a share, and a recycle bin path.
  foreach (string bad in new[] { "", "relative", @"C:relative", @"\rooted", "shell:Downloads", "::{guid}", "file:///C:/folder", @"\\?\C:\folder", @"\\.\C:\folder", "C:\\bad\n", "C:\\*.txt", @"C:\x:stream", @"\\server", @"C:\$Recycle.Bin\x" })
   Check(!ApplicationRequest.TryParse(new[] { "--open-folder", bad }, out _, out string? pathError) && pathError is not null, "reject malformed/unsupported path " + bad);
  // Missing value, selecting a drive root that has no parent, a trailing extra flag, and two flags
  // combined must all be refused with an error.
  foreach (string[] bad in new[] { new[] { "--open-folder" }, new[] { "--select", @"C:\" }, new[] { "--open-folder", @"C:\x", "--quit" }, new[] { "--find", "--background" } })
   Check(!ApplicationRequest.TryParse(bad, out _, out string? error) && error is not null, "reject ambiguous command");
  // Failure with a null error is how a non-activation argument such as --self-test is told apart
  // from a malformed one.
  Check(!ApplicationRequest.TryParse(new[] { "--self-test" }, out _, out string? diagnostic) && diagnostic is null, "existing diagnostic dispatch remains distinct");
  // Validate is applied to a hand-built request, as one decoded from the wire would be; a
  // selection outside Path must fail.
  Check(!new ApplicationRequest("folder", @"C:\x", @"C:\other\item", "", 1).Validate(out _, out string? mismatch), "wire selection cannot escape parent");
  Check(!new ApplicationRequest("folder", @"C:\x", "", "", 99).Validate(out _, out string? version), "unsupported wire version refused");
  // The bare text "exit" must decode to the maintenance-exit intent.
  Check(ApplicationRequest.Decode("exit")?.Intent == "maintenance-exit", "legacy installer shutdown suppresses pending updates");
  // The round trip must compare equal with ==, including the non-ASCII and percent characters.
  Check(ApplicationRequest.Decode(JsonSerializer.Serialize(folder)) == folder, "Unicode/percent payload round trip");
  var queue = new FolderActivationQueue();
  // Both adds are accepted, but only one entry is held.
  Check(queue.Add(folder).Accepted && queue.Add(folder).Accepted && queue.Count == 1, "same request is idempotent while queued");
  queue.Remove();
  // After Remove, the same request is still accepted yet not queued again, so consumed requests
  // are remembered.
  Check(queue.Add(folder).Accepted && queue.Count == 0, "replay after consumption does not create another tab");
  for (int index = 0; index < 32; index++)
   Check(queue.Add(ApplicationRequest.New("folder", @"C:\queued\" + index, "")).Accepted, "queue admits bounded request");
  // With 32 distinct requests queued, the 33rd is refused and the count stays 32.
  Check(!queue.Add(ApplicationRequest.New("folder", @"C:\overflow", "")).Accepted && queue.Count == 32, "overflow refuses without dropping accepted requests");
  WorkspaceTab exact = WorkspaceLayout.CreateTab("Files");
  PanelState exactFolder = exact.Panels.First(p => p.Kind == PanelKind.Files);
  exactFolder.Folder = @"C:\exact";
  WorkspaceTab other = WorkspaceLayout.CreateTab("Files");
  PanelState otherFolder = other.Panels.First(p => p.Kind == PanelKind.Files);
  otherFolder.Folder = @"C:\other";
  // Opens a second pane in the other workspace showing C:\exact.
  PanelState hidden = WorkspaceLayout.OpenFolderTab(other, otherFolder.Id, @"C:\exact");
  LayoutNode hiddenLeaf = WorkspaceLayout.LeafOf(other.Layout, hidden.Id)!;
  // Switching the leaf to another tab and collapsing it leaves the C:\exact pane hidden.
  hiddenLeaf.Active = 0;
  hiddenLeaf.Collapsed = true;
  // Both windows hold a C:\exact pane; the checks expect window b, whose last argument 2 exceeds
  // a's 1, to win.
  var oldWindow = new FolderRouteWindow("a", new[] { exact }, 0, exactFolder.Id, 1);
  var newWindow = new FolderRouteWindow("b", new[] { other }, 0, otherFolder.Id, 2);
  // The upper-case query must still match, so the folder comparison ignores case.
  FolderRoute? route = FolderActivationRouting.Find(new[] { oldWindow, newWindow }, @"C:\EXACT");
  Check(route is not null && route.WindowId == "b" && route.Existing && route.PanelId == hidden.Id, "MRU exact match includes hidden tabs");
  route = FolderActivationRouting.Find(new[] { oldWindow, newWindow }, @"C:\new");
  Check(route is not null && route.WindowId == "b" && !route.Existing && route.PanelId == otherFolder.Id, "new folder uses MRU focused Files pane");
  route = FolderActivationRouting.Find(new[] { oldWindow }, @"C:\exact\child");
  // Only the old window is offered; a child of C:\exact must yield a new-tab route, not reuse.
  Check(route is not null && !route.Existing, "ancestor folder is not an exact match");
  while (WorkspaceLayout.AllowsMore(other)) WorkspaceLayout.OpenFolderTab(other, otherFolder.Id, @"C:\capacity");
  // Even though the old window still has room, a full most recent window must yield null.
  Check(FolderActivationRouting.Find(new[] { oldWindow, newWindow }, @"C:\new") is null, "full selected workspace requests a new window, never overwrites or chooses an older window");
  Check(FolderActivationRouting.Find(new[] { oldWindow, newWindow }, @"C:\exact")?.Existing == true, "capacity does not prevent exact-tab reuse");
  WorkspaceTab queryWorkspace = WorkspaceLayout.CreateTab("Files");
  foreach (PanelState pane in queryWorkspace.Panels.Where(p => p.Kind == PanelKind.Files))
   pane.FilesLocation = FilesLocation.ForQuery(new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true) { Folder = @"C:\exact" });
  route = FolderActivationRouting.Find(new[] { new FolderRouteWindow("query", new[] { queryWorkspace }, 0, "", 10) }, @"C:\exact");
  Check(route is not null && !route.Existing, "query scope never masquerades as a physical folder");
  // A unique folder under runtime, named from eight hex digits of a new GUID.
  string owned = Path.Combine(runtime, "activation-" + Guid.NewGuid().ToString("N")[..8]);
  Directory.CreateDirectory(owned);
  using (var session = new ApplicationSession(Path.Combine(owned, "map")))
  {
   WorkspaceTab filesWorkspace = WorkspaceLayout.CreateTab("Files");
   WorkspaceTab mapWorkspace = WorkspaceLayout.CreateTab("Disk");
   mapWorkspace.MapPanel.Folder = owned;
   UserSettings settings = session.Settings.Copy();
   settings.Workspaces = new List<WorkspaceTab> { filesWorkspace, mapWorkspace };
   settings.ActiveWorkspace = 0;
   using SessionController view = session.CreateView(settings);
   // Browse-only activation of the Disk workspace, which has a saved map folder.
   view.ActivateTab(mapWorkspace, browseOnly: true);
   // No root may be opened, the phase must stay "Map not opened", and the saved folder must be
   // unchanged.
   Check(view.OpenRootCount == 0 && view.Status.Phase == "Map not opened" && mapWorkspace.MapPanel.Folder == owned, "browsing an inactive mixed workspace does not acquire or start its saved map");
   Check(view.Settings.LastFolder != owned, "browse-only activation does not change map history");
  }
  ProcessStartInfo launch = ShellActions.ExplorerStart(@"C:\Folder %s\a,b.txt", reveal: true);
  // UseShellExecute is off and ArgumentList holds exactly one "/select,<path>" entry; .NET quotes
  // each ArgumentList entry on its own, so the spaces stay inside that one argument.
  Check(!launch.UseShellExecute && Path.GetFileName(launch.FileName).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase) && launch.ArgumentList.Single() == @"/select,C:\Folder %s\a,b.txt", "Explorer escape is explicit and keeps one quoted item argument");
  int received = 0;
  var receivedQueue = new FolderActivationQueue();
  // The handler counts calls with Interlocked because it runs on the server's threads, then
  // forwards to a separate queue.
  using (var server = new ApplicationActivation(owned, (request, token) =>
  {
   Interlocked.Increment(ref received);
   return Task.FromResult(receivedQueue.Add(request));
  }))
  {
   server.Start();
   // Send is synchronous; Task.Run keeps it off the test's own continuation.
   ActivationReply reply = await Task.Run(() => ApplicationActivation.Send(owned, folder, 4000));
   Check(reply.Accepted && received == 1 && receivedQueue.Count == 1, "real account-scoped pipe acknowledges a queued folder");
   ActivationReply replay = await Task.Run(() => ApplicationActivation.Send(owned, folder, 4000));
   // The handler runs again, so received becomes 2, but the queue still holds one entry.
   Check(replay.Accepted && receivedQueue.Count == 1, "wire replay is idempotent");
   // Raw JSON sent through Exchange skips Send's own validation, so the server itself must refuse
   // version 99.
   ActivationReply? invalid = await Exchange(owned, "{\"Intent\":\"folder\",\"Path\":\"C:\\\\x\",\"Version\":99}");
   // received staying at 2 proves the refused frame never reached the handler.
   Check(invalid?.Status == "refused" && received == 2, "malformed version never reaches the dispatcher");
   // A 400001-character frame; its reply is ignored, since Exchange returns null on IO errors or
   // timeout.
   await Exchange(owned, new string('x', 400001));
   // A fresh path, so an accepted reply cannot come from the repeat rule.
   replay = await Task.Run(() => ApplicationActivation.Send(owned, ApplicationRequest.New("folder", @"C:\after-invalid", ""), 4000));
   Check(replay.Accepted, "oversized frame cannot kill the activation server");
  }
  // RunContinuationsAsynchronously keeps SetResult in the handler from running the test's
  // continuation inline on the server thread.
  var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  var stopping = new ApplicationActivation(owned + "-cancel", async (_, token) =>
  {
   entered.SetResult();
   // Waits forever, so only the server's cancellation token can end the dispatch.
   await Task.Delay(Timeout.Infinite, token);
   return ActivationReply.Ok;
  });
  stopping.Start();
  Task<ActivationReply> waiting = Task.Run(() => ApplicationActivation.Send(owned + "-cancel", folder, 4000));
  // Waits up to five seconds for the handler to start, so Dispose happens mid-dispatch.
  await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
  var cancellation = Stopwatch.StartNew();
  stopping.Dispose();
  await waiting;
  // The time covers Dispose plus the client's Send returning, and must stay under three seconds.
  Check(cancellation.Elapsed < TimeSpan.FromSeconds(3), "disposing a host cancels pending dispatch without UI deadlock");
  Console.WriteLine($"Folder activation checks passed ({checks}).");
 }
 /// <summary>
 /// Sends one raw line and reads at most one 4096-character reply line. The five-second token
 /// bounds connect, write and read. The method returns null on IO failure, timeout or no reply.
 /// </summary>
 private static async Task<ActivationReply?> Exchange(string runtime, string line)
 {
  try
  {
   using var stop = new CancellationTokenSource(5000);
   using var pipe = new NamedPipeClientStream(".", ApplicationActivation.Name(runtime), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
   await pipe.ConnectAsync(stop.Token);
   // The newline ends the frame for the server's line reader.
   await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), stop.Token);
   await pipe.FlushAsync(stop.Token);
   using var reader = new StreamReader(pipe);
   string? response = await TracingCoordinator.ReadBoundedLineAsync(reader, 4096, stop.Token);
   return response is null ? null : JsonSerializer.Deserialize<ActivationReply>(response);
  }
  catch (Exception e) when (e is IOException or OperationCanceledException) { return null; }
 }
}
