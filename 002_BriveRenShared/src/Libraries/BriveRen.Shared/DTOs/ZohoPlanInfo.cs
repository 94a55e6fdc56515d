namespace BriveRen.Shared.DTOs;

public class ZohoPlanInfo
{
    private string _planCode = "";
    private string _name = "";
    private decimal _price;
    private string _currency = "";
    private string _interval = "";
    private int _intervalUnit = 1;

    public string PlanCode { get => _planCode; set => _planCode = value; }
    public string Name { get => _name; set => _name = value; }
    public decimal Price { get => _price; set => _price = value; }
    public string Currency { get => _currency; set => _currency = value; }
    public string Interval { get => _interval; set => _interval = value; }
    public int IntervalUnit { get => _intervalUnit; set => _intervalUnit = value; }
}
