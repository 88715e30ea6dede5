/*
 * An immutable value describing an output stream's name, frame size, fractional frame rate and
 * transparency flag.
 */
using Microsoft.Extensions.Logging;

namespace TelriRix.Desktop.Services;

public sealed record NdiOutputOptions(
    string StreamName,
    int Width,
    int Height,
    int FrameRateNumerator,
    int FrameRateDenominator,
    bool TransparentEnabled
);
