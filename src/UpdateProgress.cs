/*
 * Snapshot of an update's progress: phase, item and byte counts, current item.
 */
namespace Galnelia.Windows;

internal sealed record UpdateProgress(string Phase, int Done, int Count, long Bytes, long Total, string? Current = null);
