/*
 * Sent and received byte totals tied to one process ID.
 */
namespace PelbeVan.Core.Traffic;

public readonly record struct ProcessBytes(int ProcessId, long Sent, long Received);
