/*
 * one acceptance run: id, start and finish times, version, host, settings, online endpoint count,
 * latency and load results
 */
using ZalvoTro.Media.Acceptance;

namespace ZalvoTro.Server.Acceptance;

public sealed record TestReport(
    string Id, DateTime Started, DateTime Finished,
    string Version, MachineInfo Machine, TestSettings Settings,
    int OnlineEndpoints, LatencyResult Latency, LoadResult Load);
