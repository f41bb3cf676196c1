// Stand-in for SharpGen.Runtime (the COM base of Vortice): a COM object is a plain object here, and
// a call's HRESULT is always success. Direct3D 11 doesn't exist on this machine (see Direct3D11.cs).
namespace SharpGen.Runtime;

public abstract class ComObject : IDisposable
{
    private static long lastPointer;

    /// <summary>Unique per object, like a COM pointer; the GUI uses it as a texture id.</summary>
    public IntPtr NativePointer { get; } = new(Interlocked.Increment(ref lastPointer));

    public virtual void Dispose()
    {
    }
}

public readonly struct Result(int code)
{
    public static readonly Result Ok = new(0);

    public int Code { get; } = code;
    public bool Success => Code >= 0;

    public void CheckError()
    {
        if (!Success) throw new InvalidOperationException($"HRESULT 0x{Code:X8}");
    }
}
