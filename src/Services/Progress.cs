/*
 * Reports an item's phase and progress; Total and Percent may be unknown.
 */
namespace PrivoTix.Launcher.Services;

internal sealed record Progress(
    string Id,
    string Phase,
    long Received,
    long? Total,
    double? Percent,
    double BytesPerSecond,
    string Message);
