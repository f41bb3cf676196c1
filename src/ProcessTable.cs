/*
 * Keeps an in-memory table of process entities keyed by PID plus start time, so a recycled PID
 * gets a separate identity. Reconcile passes each observed row through Upsert and then stops any
 * live entity the batch did not see. Stop marks the exit and drops that key's sampling state.
 * Upsert turns CPU tick deltas into a percentage and carries prior metrics forward when a new
 * reading is unusable. Started, stopped and gap events go to a 120-item recent queue and a
 * 10,000-item pending queue, which DrainActivities empties, reporting any losses as a gap;
 * Snapshot purges exited entities.
 */
namespace BrariVo;
sealed class ProcessTable {
 /// <summary>
 /// Keys have the form "process:{pid}:{start ticks}". Exited entities stay here until Snapshot
 /// purges them.
 /// </summary>
 readonly Dictionary<string, ProcessEntity> entities = new();
 /// <summary>
 /// Maps each PID to the key of its live entity; Stop clears an entry only while it still points at
 /// the stopped key.
 /// </summary>
 readonly Dictionary<int, string> current = new();
 /// <summary>
 /// Redirects one key to another; ResolveAlias follows chains until it reaches a key that has no
 /// entry.
 /// </summary>
 readonly Dictionary<string, string> identityAliases = new();
 /// <summary>
 /// Last CPU tick count and time per key, the baseline for the next delta.
 /// </summary>
 readonly Dictionary<string, (long Ticks, DateTime At)> samples = new();
 readonly Dictionary<string, (ProcessIoCounters Counters, DateTime At)> ioSamples = new();
 /// <summary>
 /// Time of the last metric sampling per key, used to sample at most once per second.
 /// </summary>
 readonly Dictionary<string, DateTime> metricAttempts = new();
 readonly ProcessMetricHistory history = new();
 readonly Queue<WorldActivity> activity = new();
 readonly Queue<WorldActivity> pending = new();
 /// <summary>
 /// PendingLost as of the last drain; the difference from PendingLost is the loss count not yet
 /// reported.
 /// </summary>
 long pendingLostAtDrain;
 DateTime overflowObservedUtc;
 public ProcessTable(long initialActivityId = 0) => activityId = initialActivityId;
 long activityId; public long LastActivityId => activityId; public long Revision { get; private set; } public long PendingLost { get; private set; }
 public void Reconcile(ProcessObservation[] observed, DateTime batchUtc, bool emit) {
  // A fresh WMI batch is authoritative. Never mutate a shared observation row in
  // place: the foreground may still hold an older immutable entity for this
  // process.
  var seen = new HashSet<string>();
  foreach(var entry in observed) {
   var key = Upsert(entry, DateTime.UtcNow, entry.StartedUtc ?? batchUtc, emit, batchUtc);
   if(key != null) seen.Add(key);
  }
  // Only entities last observed no later than the batch time are stopped, so an entity updated
  // after the batch was taken stays alive.
  foreach(var entity in entities.Values.ToArray()) if(entity.ExitedUtc == null && entity.ObservedUtc <= batchUtc && !seen.Contains(entity.Key)) Stop(entity.Pid, entity.StartedUtc, batchUtc, DateTime.UtcNow, emit);
 }
 /// <summary>
 /// Returns the entity key, or null when the row is older than what the table already holds.
 /// </summary>
 public string? Upsert(ProcessObservation entry, DateTime observedUtc, DateTime sourceUtc, bool emit, DateTime? batchUtc = null) {
  var started = entry.StartedUtc;
  var estimated = entry.StartedUtc is null || entry.StartTimeEstimated;
  // A row without a start time inherits it from the live entity holding the same PID.
  if(started is null && current.TryGetValue(entry.Pid, out var inferredKey) && entities.TryGetValue(inferredKey, out var inferred) && inferred.ExitedUtc is null) {
   started = inferred.StartedUtc;
   estimated = inferred.StartTimeEstimated;
  }
  var identityUtc = started ?? sourceUtc; started = identityUtc;
  // Example: PID 42 starting at ticks T gives "process:42:T", redirected through any alias.
  var key = ResolveAlias($"process:{entry.Pid}:{identityUtc.Ticks}");
  // An aliased key can resolve to an entity with a different start, whose start and estimate flag
  // are then kept.
  if(entities.TryGetValue(key, out var exactIdentity) && exactIdentity.StartedUtc != started.Value) { started = exactIdentity.StartedUtc; estimated = exactIdentity.StartTimeEstimated; }
  entities.TryGetValue(key, out var prior);
  // An exited entity is never revived: batch rows, or rows whose source time is not after the
  // exit, return null, and later rows return the key unchanged.
  if(prior?.ExitedUtc != null) return batchUtc != null || sourceUtc <= prior.ExitedUtc!.Value ? null : key;
  if(current.TryGetValue(entry.Pid, out var replacedKey) && replacedKey != key && entities.TryGetValue(replacedKey, out var replaced)) {
   // Exact WMI births are durable kernel-time tokens, so birth time is the only
   // safe tiebreaker when a PID is recycled within one protocol sampling tick.
   if(replaced.StartTimeEstimated && entry.StartedUtc is not null && started <= replaced.StartedUtc) {
    // The old key survives, and its start time is upgraded to the exact one.
    identityAliases[key] = replacedKey;
    key = replacedKey;
    prior = replaced with { StartedUtc = started.Value, StartTimeEstimated = estimated };
   } else {
   // The current holder started later, so this row describes an older process and is dropped.
   if(replaced.StartedUtc > started) return null;
   // A reconciliation batch is itself the source of this observation, so its
   // source and observed clocks can differ by another instant; emit the stopped
   // event at that batch time rather than treating the inherent drift as stale.
   Stop(replaced.Pid, replaced.StartedUtc, sourceUtc, observedUtc, emit);
  } }
  var cpu = prior?.CpuPercent ?? 0; var memory = prior?.WorkingSet ?? 0L;
  // A snapshot without valid performance metrics proves neither an idle process
  // nor zero memory. Preserve the last actual sample and leave unknown fields invalid.
  var cpuValid = prior?.CpuValid == true; var memoryValid = prior?.MemoryValid == true;
  var cpuSampled = prior?.CpuSampledUtc; var memorySampled = prior?.MemorySampledUtc;
  var io = prior?.Io;
  // Example: attempts at 10.0 s and 10.4 s; the second skips sampling and keeps the prior metrics.
  var sampleMetrics = entry.MetricsAvailable && (!metricAttempts.TryGetValue(key, out var ioAttemptAt) || (observedUtc - ioAttemptAt).TotalSeconds >= 1);
  if(sampleMetrics) {
   metricAttempts[key] = observedUtc;
   cpuValid = false;
   if(entry.CpuValid) {
    // Windows can return inconsistent counters between WMI enumeration and a later
    // direct OpenProcess. A decreased or clock-skewed value cannot describe one
    // continuous productive interval, so memory may update while CPU remains unknown.
    if(samples.TryGetValue(key, out var sample) && entry.CpuTicks >= sample.Ticks && observedUtc > sample.At) {
     // Sleep, resume, or skipped reconciliation must not create a wildly distorted load.
     if((observedUtc - sample.At).TotalSeconds <= 3) {
      // Dividing by 10,000,000 turns ticks into seconds. Example: 5,000,000 ticks over 1 s on 4
      // processors gives 0.5 / 1 × 100 / 4 = 12.5 %.
      cpu = Math.Clamp((float)((entry.CpuTicks - sample.Ticks) / 10_000_000d / Math.Max(.001, (observedUtc - sample.At).TotalSeconds) * 100 / Environment.ProcessorCount), 0, 100);
      cpuValid = true;
     }
    }
    // The baseline moves even when the delta was rejected, so the next reading measures from here.
    samples[key] = (entry.CpuTicks, observedUtc);
    cpuSampled = observedUtc;
   } else samples.Remove(key);
   memoryValid = entry.MemoryValid;
   if(memoryValid) { memory = entry.WorkingSet; memorySampled = observedUtc; }
   // Missing counters keep the last I/O values but mark them invalid.
   if(entry.IoCounters is { } counters) {
    var priorSample = ioSamples.TryGetValue(key, out var priorIo) ? priorIo.Counters : (ProcessIoCounters?)null;
    // On the first sample, no prior counters or time are passed.
    io = ProcessIoSampling.Calculate(counters, priorSample, observedUtc, ioSamples.TryGetValue(key, out var ioSample) ? ioSample.At : null);
    ioSamples[key] = (counters, observedUtc);
   } else { ioSamples.Remove(key); io = io is null ? ProcessIoSampling.Unknown(observedUtc) : io with { Valid = false }; }
  }
  // A new record replaces the old one. A parent PID of 0 counts as unknown and falls back to the
  // prior value, and the GPU data is carried over.
  entities[key] = new(key, entry.Pid, entry.ParentPid != 0 ? entry.ParentPid : prior?.ParentPid ?? 0, entry.Name, entry.ExecutablePath ?? prior?.ExecutablePath, started.Value, null, cpu, memory, observedUtc, estimated, cpuValid, memoryValid, cpuSampled, memorySampled, io, prior?.Gpu);
  // A failed CPU/memory attempt is deliberately skipped for graph history until
  // it is at least one second later; do not let GPU refreshes overwrite that gap.
  if(sampleMetrics) history.Record(entities[key], observedUtc);
  current[entry.Pid] = key; Revision++;
  // A start event is emitted only for a key that had no entity before.
  if(prior == null && emit) Add(ActivityKind.ProcessStarted, entities[key], sourceUtc, observedUtc);
  return key;
 }
 public void Stop(int pid, DateTime? startedUtc, DateTime sourceUtc, DateTime observedUtc, bool emit = true) {
  // Without a start time, the PID's live entity is used; the key format must match Upsert.
  var key = startedUtc == null ? current.GetValueOrDefault(pid) : $"process:{pid}:{startedUtc.Value.Ticks}";
  if(key != null) key = ResolveAlias(key);
  // Unknown keys, entities that already exited, and stops dated before the start are ignored.
  if(key == null || !entities.TryGetValue(key, out var p) || p.ExitedUtc != null || sourceUtc < p.StartedUtc) return;
  entities[key] = p with { ExitedUtc = sourceUtc, ObservedUtc = observedUtc }; if(current.GetValueOrDefault(pid) == key) current.Remove(pid); samples.Remove(key); ioSamples.Remove(key); metricAttempts.Remove(key); Revision++; if(emit) Add(ActivityKind.ProcessStopped, entities[key], sourceUtc, observedUtc);
 }
 /// <summary>
 /// Prefers the PID's live entity when it had started by the time given. Otherwise it takes the
 /// newest entity alive at that time.
 /// </summary>
 public ProcessEntity? Resolve(int pid, DateTime at) => (current.TryGetValue(pid, out var k) && entities.TryGetValue(k, out var v) && (v.StartTimeEstimated || v.StartedUtc <= at) ? v : entities.Values.Where(p => p.Pid == pid && (p.StartTimeEstimated || p.StartedUtc <= at) && (p.ExitedUtc == null || at <= p.ExitedUtc)).OrderByDescending(p => p.StartedUtc).FirstOrDefault());
 public ProcessEntity[] Snapshot(DateTime now) {
  var staleGraceTime = now;
  // Exited entities are kept for 5 seconds after they were last observed.
  foreach(var stale in entities.Values.Where(p => p.ExitedUtc != null && (staleGraceTime - p.ObservedUtc).TotalSeconds > 5).ToArray()) {
   // Removes every alias that resolves to the purged key.
   foreach(var alias in identityAliases.Keys.Where(k => ResolveAlias(k) == stale.Key).ToArray()) identityAliases.Remove(alias);
   entities.Remove(stale.Key); samples.Remove(stale.Key); ioSamples.Remove(stale.Key); metricAttempts.Remove(stale.Key); Revision++;
  }
  return entities.Values.OrderBy(p => p.Pid).ToArray();
 }
 public GpuProcessIdentity[] GpuIdentities() => entities.Values.Where(p => p.ExitedUtc == null).Select(p => new GpuProcessIdentity(p.Key, p.Pid, p.StartedUtc, p.StartTimeEstimated)).ToArray();
 public void ApplyGpu(IReadOnlyDictionary<string, ProcessGpuMetrics> measurements, DateTime observedUtc) {
  // Only live entities take GPU samples at least as new as their current one, and each accepted
  // sample is recorded in history.
  foreach(var (key, gpu) in measurements) if(entities.TryGetValue(key, out var p) && p.ExitedUtc == null && (p.Gpu is null || p.Gpu.SampledUtc <= gpu.SampledUtc)) { entities[key] = p with { Gpu = gpu }; history.Record(entities[key], observedUtc); }
  if(measurements.Count > 0) Revision++;
 }
 public IReadOnlyDictionary<string, ProcessMetricSample[]> History(DateTime now) => history.Snapshot(now);
 /// <summary>
 /// Newest first. With unreported losses, a gap entry with id 0 leads and 119 items follow, which
 /// keeps the total at 120.
 /// </summary>
 public WorldActivity[] Activities() => PendingLost <= pendingLostAtDrain ? activity.Reverse().ToArray() : new[] { new WorldActivity(0, ActivityKind.Gap, "", null, overflowObservedUtc, overflowObservedUtc, "process", $"Process history buffer overflow: {PendingLost - pendingLostAtDrain} pending activities lost; current process state remains available.", null, null) }.Concat(activity.Reverse().Take(119)).ToArray();
 public WorldActivity[] DrainActivities() {
  WorldActivity? overflow = null;
  if(PendingLost > pendingLostAtDrain) {
   // At capacity, the oldest pending item is dropped and counted before the message is built, so
   // the reported count includes it.
   if(pending.Count >= 10_000) { pending.Dequeue(); PendingLost++; }
   overflow = new(++activityId, ActivityKind.Gap, "", null, overflowObservedUtc, DateTime.UtcNow, "process", $"Process history buffer overflow: {PendingLost - pendingLostAtDrain} pending activities lost; current process state remains available.", null, null);
   activity.Enqueue(overflow); Trim(); Revision++;
  }
  // The batch is oldest first with the gap last; resetting pendingLostAtDrain marks the losses as
  // reported.
  var batch = overflow == null ? pending.ToArray() : pending.Append(overflow).ToArray(); pending.Clear(); pendingLostAtDrain = PendingLost; return batch;
 }
 public void Gap(DateTime now, string detail) { Record(new(++activityId, ActivityKind.Gap, "", null, now, now, "process", detail, null, null)); Revision++; }
 void Add(ActivityKind kind, ProcessEntity entity, DateTime source, DateTime observed) => Record(new(++activityId, kind, entity.ExecutablePath ?? "", null, source, observed, "process", $"{entity.Name} · PID {entity.Pid} · {entity.Key}", null, new ActivityReference(entity.Key, entity.Key, null, entity.ExecutablePath)));
 /// <summary>
 /// Pending is capped at 10,000: each dropped item counts as a loss and stamps the overflow time.
 /// </summary>
 void Record(WorldActivity item) { activity.Enqueue(item); Trim(); if(pending.Count >= 10_000) { pending.Dequeue(); PendingLost++; overflowObservedUtc = item.ObservedUtc; } pending.Enqueue(item); }
 void Trim() { while(activity.Count > 120) activity.Dequeue(); }
 string ResolveAlias(string key) { while(identityAliases.TryGetValue(key, out var next)) key = next; return key; }
}
