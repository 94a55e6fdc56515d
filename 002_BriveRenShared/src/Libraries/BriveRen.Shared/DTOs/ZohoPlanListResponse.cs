namespace BriveRen.Shared.DTOs;

public class ZohoPlanListResponse
{
    private bool _success;
    private string? _message;
    private List<ZohoPlanInfo> _plans = new List<ZohoPlanInfo>();

    public bool Success { get => _success; set => _success = value; }
    public string? Message { get => _message; set => _message = value; }
    public List<ZohoPlanInfo> Plans { get => _plans; set => _plans = value; }
}
