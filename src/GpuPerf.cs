namespace BrariVo;


/// <summary>GPU "now" perf reading (temperature, fan RPM, power %, warning temperature) — null components = unknown.</summary>
internal readonly record struct GpuPerf(double? Celsius, double? FanRpm, double? PowerPercent,
                                        double? Warning);
