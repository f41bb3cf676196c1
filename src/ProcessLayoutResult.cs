/*
 * Pairs a string-keyed map of scene items with an array of scene groups as one result value.
 */
using System;
using System.Collections.Generic;

namespace BrariVo;

#pragma warning disable CS8618
#pragma warning disable IDE1006 // Naming Styles

/// <summary>
/// Generated record equality compares the dictionary and array by reference, not by their contents.
/// </summary>
sealed record ProcessLayoutResult(Dictionary<string, SceneItem> Pins, SceneGroup[] Groups);

#pragma warning restore CS8618
#pragma warning restore IDE1006 // Naming Styles
