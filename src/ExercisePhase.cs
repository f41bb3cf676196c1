namespace BrariVo;

/// <summary>
/// One stretch of exercise work that a window runs on its own thread while another thread waits:
/// the window adds what it observed and finishes it, with an error when the stretch failed.
/// </summary>
internal sealed class ExercisePhase
{
    private readonly ManualResetEventSlim done = new();
    private readonly List<object> observations = [];

    internal string? Error { get; private set; }

    internal object[] Observations { get { lock (observations) return [.. observations]; } }

    internal void Observe(object observation) { lock (observations) observations.Add(observation); }

    internal void Finish(string? error = null)
    {
        Error = error;
        done.Set();
    }

    internal bool Wait(TimeSpan timeout) => done.Wait(timeout);
}
