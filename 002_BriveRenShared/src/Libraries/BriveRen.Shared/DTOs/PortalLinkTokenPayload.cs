namespace BriveRen.Shared.DTOs;

public class PortalLinkTokenPayload
{
}
