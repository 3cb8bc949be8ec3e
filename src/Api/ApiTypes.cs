/*
 * Sealed positional records that group input values; being records, their properties are init-only
 * and instances compare by value.
 */
using System.Collections.Generic;

namespace NorviRia.Api;

internal sealed record TrackInput(string Type, long Id);

internal sealed record AspectInput(string Mode);

internal sealed record DelayInput(double Value);

/// <summary>
/// A null Animate means no value was supplied, which is distinct from zero.
/// </summary>
internal sealed record ViewportInput(double X, double Y, double W, double H, double Vw, double Vh, int? Animate);

internal sealed record ModeInput(string Mode);

internal sealed record PinInput(string Pin, string Current);

internal sealed record CloudInput(string Email, string Password, bool? Create, bool? Fresh);

/// <summary>
/// Channels may hold null entries, and Focus gets no range check here.
/// </summary>
internal sealed record MultiviewSetInput(List<long?> Channels, int Focus);

internal sealed record MultiviewIndexInput(int Index);
