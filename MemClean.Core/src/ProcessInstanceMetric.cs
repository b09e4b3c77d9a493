/*
 * Immutable record of one process's memory and handle figures; SessionId defaults to 1.
 */
namespace MemClean.Core;

public sealed record ProcessInstanceMetric(
    int Pid,
    string ExeName,
    string DisplayName,
    long WorkingSetBytes,
    long PrivateBytes,
    uint PageFaultCount,
    uint HandleCount,
    string? ExecutablePath = null,
    int SessionId = 1);
