/*
 * Speaks the index service's pipe protocol from the client side: each request is one UTF-8 JSON
 * line sent on a fresh named-pipe connection, and the answer is one JSON line back. Before it uses
 * a connection, Ask checks through the Windows service manager that the service is running and
 * that the pipe's server process id is the service's. State caches that lookup for one second, and
 * Control clears the cache before and after it starts or stops the service. Search picks its wire
 * operation from the features the service advertises, cached for five seconds in searchInfo, while
 * Supports keeps its own five-second cache of features and live drives. ListAsync instead hands
 * the open connection to the caller for streamed listings.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace BrariVo;

/// Client half of the index-service pipe protocol: find/status/update over NamedPipeClientStream.
public static class IndexClient {

	/// Query.
	public static IndexReply Find ( string query, int limit = 300, int timeoutMs = 1500 ) {
		// Queries longer than 256 characters are cut to their first 256, and the limit is clamped
		// to 1..1000, so 0 becomes 1 and 5000 becomes 1000.
		return Ask( new IndexRequest("find", query.Length > 256 ? query[..256] : query, Math.Clamp(limit, 1, 1000)), timeoutMs );
	}

	/// <summary>
	/// Incremented atomically for each Search and sent as Sequence, so the searches this process
	/// sends carry increasing numbers.
	/// </summary>
	static long searchSequence;
	public const string ServiceName = "BrariVoIndex";
	public const string PipeName = "BrariVo.Index";
	/// <summary>
	/// ExchangeCore rejects a reply line longer than ReplyLimit characters (characters, not bytes).
	/// </summary>
	public const int RequestLimit = 16 * 1024, ReplyLimit = 4 * 1024 * 1024;
	/// <summary>
	/// Features and version last seen from the service, tagged with the service process id they
	/// came from, so a service restarted under a new process id makes them stale; guarded by
	/// searchInfoGate.
	/// </summary>
	static (uint ServiceId, DateTime CheckedUtc, string[] Features, string Version) searchInfo;
	static readonly Object searchInfoGate = new();
	/// <summary>
	/// Stores the reply's features only while the service is running, tied to its current process
	/// id; the reply is passed through unchanged, null included.
	/// </summary>
	static IndexReply RememberSearchInfo ( IndexReply? reply ) {
		if ( reply is not null && State(out var identity) == IndexServiceState.Running )
			lock ( searchInfoGate ) searchInfo = (identity, DateTime.UtcNow, reply.Features ?? [], reply.Version);
		return reply!;
	}
	static bool HasCurrentSearch () {
		if ( State(out var identity) != IndexServiceState.Running ) return false;
		lock ( searchInfoGate ) {
			// Refreshes when the service process changed or the record is older than five seconds;
			// a failed status call stores an empty feature list, so continuation search is skipped
			// until a later refresh finds it advertised.
			if ( searchInfo.ServiceId != identity || DateTime.UtcNow - searchInfo.CheckedUtc > TimeSpan.FromSeconds(5) ) {
				var status = Ask( new IndexRequest("status"), 800 );
				searchInfo = (identity, DateTime.UtcNow, status?.Features ?? [], status?.Version ?? "");
			}
			return Array.Exists( searchInfo.Features, feature => feature == IndexSearch.ContinuationFeature);
		}
	}
	/// <summary>
	/// Returns the service's reply, or null when the service could not be used. Cancellation before
	/// sending throws at once; cancellation during the call disposes the pipe inside Ask and
	/// surfaces as OperationCanceledException there or at the final check.
	/// </summary>
	public static IndexReply? Search ( SearchRequest request, CancellationToken cancellation = default, int timeoutMs = 2000 ) {
		request = request.Normalize();
		cancellation.ThrowIfCancellationRequested();
		var requestId = Guid.NewGuid().ToString("N");
		// On cancellation, and only when the request has a ClientId, a search-cancel naming this
		// requestId is sent in the background on its own connection; disposing the registration on
		// return stops later cancellations from sending it.
		using var _ = cancellation.Register(() => {
			if ( request.ClientId.Length > 0 )
				Task.Run(() => Ask(new("search-cancel", ClientId: request.ClientId, RequestId: requestId), 300));
		});
		var current = HasCurrentSearch();
		// Chooses by capability: ContinuationFeature when the service advertises it, else
		// FilterFeature for requests with filters, else SessionFeature.
		var operation = current ? IndexSearch.ContinuationFeature : (request.HasFilters ? IndexSearch.FilterFeature : IndexSearch.SessionFeature);
		var wire = new IndexRequest(operation, SearchPattern.Canonical(request.Query), request.Limit,
			Offset: request.Offset, Sort: request.Sort, Descending: request.Descending,
			Folder: request.Folder, Recursive: request.Recursive, Kind: request.Kind,
			ModifiedFromUtc: request.ModifiedFromUtc, ModifiedUntilUtc: request.ModifiedUntilUtc,
			ClientId: request.ClientId, RequestId: requestId, Cursor: request.PageCursor,
			QueryToken: request.QueryToken, IndexRevision: request.IndexRevision,
			Sequence: Interlocked.Increment(ref searchSequence));
		// Continuation searches wait up to 35 seconds for their reply; other operations use Ask's
		// default of four times timeoutMs.
		int? replyTimeout = current ? 35000 : null;
		var reply = Ask(wire, timeoutMs, cancellation, replyTimeout);
		// A session search whose reply does not list SessionFeature is sent again as the older
		// Feature operation; filtered and continuation searches are never resent.
		if ( !current && !request.HasFilters && reply != null && (reply.Features is null || !Array.Exists(reply.Features, feature => feature == IndexSearch.SessionFeature)) )
			reply = Ask(wire with { Op = IndexSearch.Feature }, timeoutMs, cancellation);
		cancellation.ThrowIfCancellationRequested();
		return reply;
	}
	public static IndexReply? SetSearchDates ( bool enabled, int timeoutMs = 2000 ) {
		return Ask( new IndexRequest("search-dates", SearchDates: enabled), timeoutMs );
	}
	/// <summary>
	/// Status and SearchRevision pass their replies through RememberSearchInfo, so each call also
	/// refreshes the search capability cache.
	/// </summary>
	public static IndexReply? Status ( int timeoutMs = 800 ) => RememberSearchInfo( Ask( new IndexRequest("status"), timeoutMs));
	public static IndexReply? SearchRevision ( int timeoutMs = 800 ) => RememberSearchInfo( Ask( new IndexRequest("search-revision"), timeoutMs));
	public static IndexReply? Update ( string channel, int timeoutMs = 1500 ) => Ask( new IndexRequest("update", Channel: channel), timeoutMs);

	/// Ask the service what changed under root since `cursor` (drained from its per-volume journal
	/// ring). No cursor → the service's current tail (nothing changed since this resync). Null =
	/// service unavailable, or this root is not on a live volume (caller keeps its snapshot + poll).
	public static IndexReply? Changes ( string root, string? cursor, int timeoutMs = 3000 ) =>
		Ask( new IndexRequest("changes", root, Cursor: cursor), timeoutMs );
	/// <summary>
	/// Service features plus one "drive:ROOT" entry for each drive whose state starts with "live",
	/// stamped with when they were checked; guarded by featuresGate.
	/// </summary>
	static (DateTime Checked, string[] Items) features = (DateTime.MinValue, []);
	static readonly Object featuresGate = new();
	public static bool Supports ( string feature, string root ) {
		lock ( featuresGate ) {
			if ( DateTime.UtcNow - features.Checked > TimeSpan.FromSeconds(5) ) {
				var service = IndexClient.State(out _) == IndexServiceState.Running;
				var status = !service ? null : Status() ?? Status(3000);
				// If the service is running but both status attempts (default timeout, then 3000
				// ms) fail, the stamp is set four seconds back, so the empty list is retried after
				// about one second instead of five.
				var checkedAt = status == null && service ? DateTime.UtcNow - TimeSpan.FromSeconds(4) : DateTime.UtcNow;
				features = (checkedAt, status?.Features is null ? [] : [.. status.Features, .. status.Drives.Where(d => d.State.StartsWith("live", StringComparison.Ordinal)).Select(d => "drive:" + d.Root.ToUpperInvariant())]);
			}
			// True only when the feature is advertised and the root's drive is live; for example
			// root "c:\data" has path root "c:\" and needs the entry "drive:C:\".
			return features.Items.Contains( feature) && features.Items.Contains("drive:" + (Path.GetPathRoot(root) ?? "").ToUpperInvariant());
		}
	}
	static readonly TimeSpan ListTurnPatience = TimeSpan.FromMinutes(5);

	/// Asks the service for a whole drive's listing and hands back the connection its ListWire frames
	/// arrive on; the caller owns and disposes it. Connecting may wait ListTurnPatience for the service
	/// to take the connection. Null when the service is not running, does not take the connection in
	/// time, or the pipe is not the service's.
	public static async Task<Stream> ListAsync ( string root, CancellationToken cancellation = default ) {
		// The service's process id is read first so that the connected pipe can be checked against
		// it.
		if ( State(out var serviceId) != IndexServiceState.Running ) return null!;
		var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
		try {
			// Connecting may wait the full five minutes; a TimeoutException yields null, while any
			// other failure, cancellation included, disposes the pipe and is rethrown.
			await pipe.ConnectAsync((int)ListTurnPatience.TotalMilliseconds, cancellation).ConfigureAwait(false);
			if ( !GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var actual) || actual != serviceId ) {
				pipe.Dispose();
				return null!;
			}
			var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new IndexRequest(ListWire.Feature, root)) + "\n");
			await pipe.WriteAsync(bytes, 0, bytes.Length, cancellation).ConfigureAwait(false);
			await pipe.FlushAsync(cancellation).ConfigureAwait(false);
			// The pipe stays open after the request line; the caller reads the listing from it and
			// must dispose it.
			return pipe;
		} catch ( TimeoutException ) {
			pipe.Dispose();
			return null!;
		} catch {
			pipe.Dispose();
			throw;
		}
	}
	/// One request/reply on a fresh connection (service closes after each reply, keeping the pipe
	/// free). Any fault → null, or a failure reply for continuation searches; callers fall back to local paths.
	///
	/// Reply patience defaults to four connect timeouts, so a caller's connect budget never becomes
	/// the reply deadline by accident. Paths that want a different bound pass `replyTimeoutMs` explicitly.
	static IndexReply? Ask ( IndexRequest request, int timeoutMs, CancellationToken cancellation = default, int? replyTimeoutMs = null ) {
		// Continuation searches get a failure reply carrying an outcome and error code instead of
		// null; every other operation gets null on failure.
		var interactive = request.Op == IndexSearch.ContinuationFeature;
		var service = State(out var serviceId);
		if ( service != IndexServiceState.Running ) return interactive
			? IndexClient.SearchFailure(request.Op, SearchOutcome.Unavailable, "service-unavailable", "The index service is not running.", true)
			: null;
		try {
			using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation);
			// Cancellation disposes the pipe. During Connect, the catch below turns the resulting
			// exception into OperationCanceledException; during the exchange, ExchangeCore absorbs
			// the fault and the caller's own cancellation check decides.
			using var registration = cancellation.Register(pipe.Dispose);
			pipe.Connect( timeoutMs);
			if ( !GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var actual) )
				return null;
			// A mismatch may only mean the service restarted since State was cached, so the cache
			// is dropped and the id is read once more; a pipe that still does not match is not
			// used.
			if ( actual != serviceId ) {
				ForgetState();
				if ( State(out serviceId) != IndexServiceState.Running || actual != serviceId )
					return null;
			}
			// Without explicit reply patience, a 1500 ms connect timeout allows up to 6000 ms for
			// the reply.
			return ExchangeCore(pipe, request, replyTimeoutMs ?? timeoutMs * 4);
		} catch (Exception x) when (x is IOException or TimeoutException or UnauthorizedAccessException or ObjectDisposedException) {
			cancellation.ThrowIfCancellationRequested();
			return interactive
				? IndexClient.SearchFailure(request.Op, x is TimeoutException ? SearchOutcome.TimedOut : SearchOutcome.Failed, x is TimeoutException ? "connection-timeout" : "service-disconnected", "The index service connection was interrupted.", true)
				: null;
		}
	}

	/// <summary>
	/// Builds an empty, non-final reply that carries only the outcome, error code, message and
	/// retry flag, with the failed op echoed back.
	/// </summary>
	internal static IndexReply SearchFailure ( string op, SearchOutcome outcome, string code, string message, bool retryable = false ) =>
		new IndexReply(op, [], 0, false, [], "", message,
			Retryable: retryable, Outcome: outcome, ErrorCode: code);

	/// Raw request/reply over an established pipe (the same wire Find uses; also what
	/// PipeInstancePool drives). One JSON line each way; null on any fault.
	public static IndexReply? Exchange ( PipeStream pipe, IndexRequest request, int timeoutMs ) =>
		ExchangeCore(pipe, request, timeoutMs * 4);

	/// <summary>
	/// The reader is created with leaveOpen true, so disposing it leaves the caller's pipe open;
	/// only one line is read per call.
	/// </summary>
	static IndexReply? ExchangeCore ( PipeStream pipe, IndexRequest request, int replyTimeoutMs ) {
		var interactive = request.Op == IndexSearch.ContinuationFeature;
		try {
			var bytes = Encoding.UTF8.GetBytes (JsonSerializer.Serialize( request) + "\n");
			pipe.Write(bytes);
			pipe.Flush();
			using var reader = new StreamReader(pipe, Encoding.UTF8, false, 65536, true);
			// Wait on the read task with the caller's reply patience (`replyTimeoutMs`) instead of
			// PipeStream.ReadTimeout; a timeout degrades the call so a wedged service can't hang
			// the UI forever.
			var waitTask = reader.ReadLineAsync();
			if ( !waitTask.Wait(replyTimeoutMs) ) {
				return interactive
					? IndexClient.SearchFailure(IndexSearch.ContinuationFeature, SearchOutcome.TimedOut, "reply-timeout", "The index service did not finish this search in time.", true)
					: null;
			}
			var line = waitTask.Result;
			// A null line means the service closed without answering; an empty or over-long line
			// is handled the same way.
			if ( line is null || line.Length == 0 || line.Length > ReplyLimit ) {
				return interactive
					? IndexClient.SearchFailure(IndexSearch.ContinuationFeature, SearchOutcome.Unavailable, "service-disconnected", "The index service ended the search connection.", true)
					: null;
			}
			return JsonSerializer.Deserialize<IndexReply>( line);
		} catch (Exception x) when (x is IOException or TimeoutException or System.Text.Json.JsonException
				or UnauthorizedAccessException or AggregateException or InvalidOperationException) {
			// AggregateException comes from waiting on the read task. A malformed JSON reply is
			// marked not retryable, while transport faults stay retryable.
			return interactive
				? IndexClient.SearchFailure(IndexSearch.ContinuationFeature, SearchOutcome.Failed, "invalid-reply", "The index service could not provide a valid search reply.", x is not System.Text.Json.JsonException)
				: null;
		}
	}

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern nint OpenSCManager( string? machine, string? database, uint access );

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern nint OpenService( nint manager, string name, uint access );

	/// <summary>
	/// Laid out field for field like SERVICE_STATUS_PROCESS; QueryState reads CurrentState and
	/// ProcessId from it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct ServiceStatusProcess {
		public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
	}

	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool QueryServiceStatusEx( nint service, int level, ref ServiceStatusProcess status, int size, out int needed );

	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool CloseServiceHandle( nint handle );
	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool StartService( nint service, int count, nint args );

	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool ControlService( nint service, int control, ref ServiceStatusProcess status );

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool GetNamedPipeServerProcessId( SafePipeHandle pipe, out uint processId );

	/// <summary>
	/// Starts or stops the service and reports success; clearing the state cache on both sides
	/// makes the next State call ask the service manager again.
	/// </summary>
	public static bool Control ( bool start ) {
		ForgetState();
		try {
			return ControlCore(start);
		} finally {
			ForgetState();
		}
	}

	static bool ControlCore ( bool start ) {
		var manager = OpenSCManager (null, null, 1);
		if ( manager == 0 ) return false;
		try {
			// Requests only the access needed: SERVICE_START (0x0010) or SERVICE_STOP (0x0020).
			var service = OpenService (manager, ServiceName, (uint)(start ? 0x0010 : 0x0020));
			if ( service == 0 ) return false;
			try {
				if ( start )
					return StartService(service, 0, 0) || Marshal.GetLastWin32Error() == 1056;
				var status = new ServiceStatusProcess();
				// Control code 1 is a stop request; error 1062 (not active) counts as success, so
				// stopping a stopped service returns true.
				return ControlService(service, 1, ref status) || Marshal.GetLastWin32Error() == 1062;
			} finally {
				CloseServiceHandle(service);
			}
		} finally {
			CloseServiceHandle(manager);
		}
	}

	private const long StateFreshMs = 1000;
	private static readonly Object stateGate = new();
	/// <summary>
	/// Checked is in Environment.TickCount64 milliseconds and starts at -StateFreshMs, so the first
	/// State call always queries.
	/// </summary>
	private static (long Checked, IndexServiceState State, uint ProcessId) stateCache = (-StateFreshMs, IndexServiceState.Unknown, 0);

	/// <summary>
	/// Returns the cached answer while it is under one second old. Otherwise it queries outside the
	/// lock, so concurrent callers may query at once, and the last one to finish sets the cache.
	/// </summary>
	public static IndexServiceState State( out uint pid ) {
		long now = Environment.TickCount64;
		lock( stateGate ) {
			if( now - stateCache.Checked < StateFreshMs ) {
				pid = stateCache.ProcessId;
				return stateCache.State;
			}
		}
		var state = QueryState (out pid);
		lock( stateGate ) stateCache = (Environment.TickCount64, state, pid);
		return state;
	}

	private static void ForgetState() { lock( stateGate ) stateCache = (-StateFreshMs, IndexServiceState.Unknown, 0); }

	private static IndexServiceState QueryState( out uint pid ) {
		pid = 0;
		nint manager;
		// Where there is no Windows service manager at all, no service can be installed.
		try { manager = OpenSCManager(null, null, 0x1); }
		catch( Exception x ) when ( x is DllNotFoundException or EntryPointNotFoundException ) { return IndexServiceState.NotInstalled; }
		if( manager == nint.Zero ) return IndexServiceState.Unknown;
		try {
			var service = OpenService(manager, ServiceName, 0x0004);
			// Error 1060 means the service is not installed; any other open failure is Unknown.
			if( service == nint.Zero ) return Marshal.GetLastWin32Error() == 1060 ? IndexServiceState.NotInstalled : IndexServiceState.Unknown;
			try {
				var status = new ServiceStatusProcess();
				if( !QueryServiceStatusEx(service, 0, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _) ) return IndexServiceState.Unknown;
				pid = status.ProcessId;
				// Service states 4 (running) and 2 (start pending) map directly; 1 (stopped) and 3
				// (stop pending) both count as Stopped, and any other state is Unknown.
				return status.CurrentState switch {
					4 => IndexServiceState.Running,
					2 => IndexServiceState.Starting,
					1 or 3 => IndexServiceState.Stopped,
					_ => IndexServiceState.Unknown
				};
			} finally { CloseServiceHandle(service); }
		} finally { CloseServiceHandle(manager); }
	}
}
