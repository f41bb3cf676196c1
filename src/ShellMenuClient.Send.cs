using System.Text.Json;

namespace BrariVo;

public sealed partial class ShellMenuClient {
  /// <summary>
  /// One request to a helper and its reply, matched by sequence number. A limit bounds the wait: a
  /// helper that does not answer in time is retired, so the next menu gets a fresh one. A blocking
  /// request (a command or popup) keeps the helper from being handed out until it returns.
  /// </summary>
  async Task<ShellMenuReply> Send(Helper helper, ShellMenuRequest request, TimeSpan? limit, bool blocking = false) {
    var waiting = new TaskCompletionSource<ShellMenuReply>(TaskCreationOptions.RunContinuationsAsynchronously);
    var seq = Interlocked.Increment(ref helper.Seq);
    helper.Pending[seq] = waiting;
    if (blocking) Interlocked.Increment(ref helper.Blocking);
    Interlocked.Exchange(ref helper.LastUseTicks, DateTime.UtcNow.Ticks);
    try {
      lock (helper) {
        if (helper.Exited || helper.InputClosed) throw new InvalidOperationException(Stopped);
        try { helper.Input.WriteLine(JsonSerializer.Serialize(request with { Seq = seq }, ShellMenuRules.Json)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { throw new InvalidOperationException(Stopped, ex); }
      }
      if (limit is { } bound && await Task.WhenAny(waiting.Task, Task.Delay(bound)).ConfigureAwait(false) != waiting.Task) {
        // A helper that lets a menu go unanswered is not trusted with the next one.
        lock (gate) {
          if (!helper.Retired && !helper.Exited) Retire(helper);
          if (ReferenceEquals(current, helper)) current = null;
        }
        throw new TimeoutException("Windows' menu did not answer in time: a program that adds to it is not responding. BrariVo is unaffected; try again.");
      }
      var reply = await waiting.Task.ConfigureAwait(false);
      if (!reply.Ok) throw new InvalidOperationException(reply.Error ?? "Windows' menu did not say what went wrong.");
      return reply;
    } finally {
      helper.Pending.TryRemove(seq, out _);
      if (blocking) Interlocked.Decrement(ref helper.Blocking);
      Interlocked.Exchange(ref helper.LastUseTicks, DateTime.UtcNow.Ticks);
      // A retired helper closes its input once its last request is done, so it can end.
      Finish(helper);
    }
  }
}
