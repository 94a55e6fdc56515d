using BriveRen.Client.Http;
using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client.Heartbeat;

/// <summary>
/// Holds a network license seat: sends a heartbeat at once and then every minute, raises
/// <see cref="LicenseLost"/> when the server no longer holds the seat, and releases it on stop.
/// </summary>
public class HeartbeatBackgroundService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private readonly ILicenseApiClient _apiClient;
    private CancellationTokenSource? _cts;
    private ReleaseRequest? _seat;

    public HeartbeatBackgroundService(ILicenseApiClient apiClient) => _apiClient = apiClient;

    public event EventHandler<LicenseLostEventArgs>? LicenseLost;

    public void Start(string licenseKey, string machineCode, string? sessionToken)
    {
        Stop();
        _seat = new ReleaseRequest { LicenseKey = licenseKey, MachineCode = machineCode, SessionToken = sessionToken };
        _cts = new CancellationTokenSource();
        _ = RunAsync(new HeartbeatRequest { LicenseKey = licenseKey, MachineCode = machineCode, SessionToken = sessionToken }, _cts.Token);
    }

    private async Task RunAsync(HeartbeatRequest request, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                var response = await _apiClient.HeartbeatAsync(request);
                if (response is { Success: false } && !ct.IsCancellationRequested)
                {
                    LicenseLost?.Invoke(this, new LicenseLostEventArgs(response.Message));
                    return;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Server not reached: the seat is not lost, try again on the next tick.
            }
        } while (await timer.WaitForNextTickAsync(ct));
    }

    public async Task StopAsync()
    {
        var seat = _seat;
        Stop();
        if (seat != null)
            await _apiClient.ReleaseAsync(seat);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _seat = null;
    }

    public void Dispose() => Stop();
}
