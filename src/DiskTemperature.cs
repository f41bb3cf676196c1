namespace BrariVo;


/// <summary>Per-physical-disk "now" temperature reading (°C): current temp, warning, critical — null components = unknown.</summary>
internal readonly record struct DiskTemperature(
    double? Celsius, double? Warning, double? Critical);
