namespace BriveRen.Shared.DTOs;

public class ZohoCheckoutRequest
{
    private string _productCode = string.Empty;
    private string _planCode = string.Empty;
    private string _customerEmail = string.Empty;
    private string? _customerName;

    public string ProductCode { get => _productCode; set => _productCode = value; }
    public string PlanCode { get => _planCode; set => _planCode = value; }
    public string CustomerEmail { get => _customerEmail; set => _customerEmail = value; }
    public string? CustomerName { get => _customerName; set => _customerName = value; }
}
