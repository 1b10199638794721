/*
 * Immutable record of a frame rate, its one-percent low and its frame count.
 */
namespace BrileTia.Core.Abstractions;

public sealed record FpsReading(
    double Fps,
    double OnePercentLow,
    int Frames);
