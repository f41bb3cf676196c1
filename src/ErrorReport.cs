using System;

namespace BrariVo;

/// <summary>
/// A self-describing crash / error snapshot. The schema field carries the
/// version of the report's shape.
/// </summary>
public sealed record ErrorReport(
    int Schema,
    string Id,
    string Kind,
    DateTime Utc,
    string Version,
    string Os,
    string Runtime,
    string Gpu,
    string Display,
    string Panels,
    string Error,
    string Stack,
    string Details);
