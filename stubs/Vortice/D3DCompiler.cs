// Stand-in for Vortice.D3DCompiler. There is no HLSL compiler here: Compile checks that the entry
// point exists and hands back the source, tagged with entry point and profile, as the "bytecode"
// that the stand-in device's shaders hold (see Direct3D11.cs).
using System.Text;

namespace Vortice.D3DCompiler;

[Flags]
public enum ShaderFlags
{
    None = 0,
    Debug = 1,
    SkipOptimization = 4,
    OptimizationLevel0 = 1 << 14,
    OptimizationLevel1 = 0,
    OptimizationLevel2 = 3 << 14,
    OptimizationLevel3 = 1 << 15
}

[Flags]
public enum EffectFlags
{
    None = 0
}

public static class Compiler
{
    public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName,
        string profile, ShaderFlags shaderFlags = ShaderFlags.None, EffectFlags effectFlags = EffectFlags.None)
    {
        if (shaderSource.IndexOf(entryPoint + "(", StringComparison.Ordinal) < 0)
            throw new ArgumentException($"{sourceName}: error X3501: '{entryPoint}': entrypoint not found", nameof(entryPoint));
        return Encoding.UTF8.GetBytes(profile + " " + entryPoint + "\n" + shaderSource);
    }
}
