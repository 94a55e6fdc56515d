namespace BriveRen.Shared.DTOs;

public class PortalLinkTokenPayload
{
    private int _customerId;
    private string _customerEmail = string.Empty;
    private string _stripeCustomerId = string.Empty;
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

    public string StripeCustomerId
    {
        get => _stripeCustomerId;
        set => _stripeCustomerId = value;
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
