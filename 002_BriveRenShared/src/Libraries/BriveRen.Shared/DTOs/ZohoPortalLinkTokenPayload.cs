namespace BriveRen.Shared.DTOs;

public class ZohoPortalLinkTokenPayload
{
    private int _customerId;
    private string _customerEmail = string.Empty;
    private string _zohoCustomerId = string.Empty;
    private DateTime _issuedAt;
    private DateTime _expiresAt;

    public int CustomerId
    {
        get => _customerId;
        set => _customerId = value;
    }

    public string CustomerEmail
    {
        get => _customerEmail;
        set => _customerEmail = value;
    }

    public string ZohoCustomerId
    {
        get => _zohoCustomerId;
        set => _zohoCustomerId = value;
    }

    public DateTime IssuedAt
    {
        get => _issuedAt;
        set => _issuedAt = value;
    }

    public DateTime ExpiresAt
    {
        get => _expiresAt;
        set => _expiresAt = value;
    }
}
