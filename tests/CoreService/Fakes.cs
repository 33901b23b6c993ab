using CoreService.Hardware;
using CoreService.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Suite.Tests.CoreService;

/// <summary>
/// Every CoreService test class shares this collection: the services keep their files (and the
/// running.lock of ConfigService) in one ApplicationData folder, so they must not run at once.
/// </summary>
[CollectionDefinition(Name)]
public class CoreServiceFiles
{
    public const string Name = "CoreService files";
}

/// <summary>
/// Records what the TDP modes and the hardware API ask of the hardware.
/// </summary>
public class RecordingHardware : IHardwareController
{
    public List<(int Stapm, int Fast, int Slow, int Apu)> PowerLimits { get; } = new();
    public List<int> TdpWatts { get; } = new();
    public List<bool> Boost { get; } = new();
    public List<int> GpuFrequencies { get; } = new();
    public int TdpLimit { get; set; }

    public Task<HardwareTelemetry> GetTelemetryAsync() => Task.FromResult(new HardwareTelemetry());
    public Task SetTdpAsync(int watts) { TdpWatts.Add(watts); return Task.CompletedTask; }
    public Task SetPowerLimitsAsync(int stapm, int fast, int slow, int apuLimit = 0) { PowerLimits.Add((stapm, fast, slow, apuLimit)); return Task.CompletedTask; }
    public Task SetCpuBoostAsync(bool enabled) { Boost.Add(enabled); return Task.CompletedTask; }
    public Task SetGpuFrequencyAsync(int freq) { GpuFrequencies.Add(freq); return Task.CompletedTask; }
    public Task SetFanControlAsync(FanControlMode mode, FanCurve? curve = null) => Task.CompletedTask;
    public Task<int> ReadTdpLimitAsync() => Task.FromResult(TdpLimit);
}

/// <summary>
/// Records the messages logged through it.
/// </summary>
public class RecordingLogger<T> : ILogger<T>
{
    public List<string> Messages { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Messages.Add(formatter(state, exception));
}

/// <summary>
/// A hub context whose every client proxy records the messages sent to it.
/// </summary>
public class RecordingHubContext<THub> : IHubContext<THub>, IHubClients, IClientProxy where THub : Hub
{
    public List<(string Method, object?[] Args)> Sent { get; } = new();
    /// <summary>
    /// The groups that messages were addressed to.
    /// </summary>
    public List<string> SentToGroups { get; } = new();

    public IHubClients Clients => this;
    public IGroupManager Groups => throw new NotSupportedException();

    public IClientProxy All => this;
    public IClientProxy AllExcept(IReadOnlyList<string> excludedConnectionIds) => this;
    public IClientProxy Client(string connectionId) => this;
    IClientProxy IHubClients<IClientProxy>.Clients(IReadOnlyList<string> connectionIds) => this;
    public IClientProxy Group(string groupName) { lock (Sent) SentToGroups.Add(groupName); return this; }
    public IClientProxy GroupExcept(string groupName, IReadOnlyList<string> excludedConnectionIds) => this;
    IClientProxy IHubClients<IClientProxy>.Groups(IReadOnlyList<string> groupNames) => this;
    public IClientProxy User(string userId) => this;
    public IClientProxy Users(IReadOnlyList<string> userIds) => this;

    public Task SendCoreAsync(string method, object?[] args, CancellationToken cancellationToken = default)
    {
        lock (Sent) Sent.Add((method, args));
        return Task.CompletedTask;
    }
}
