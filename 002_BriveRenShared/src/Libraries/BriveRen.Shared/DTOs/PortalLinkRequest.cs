/*
 * Email address a portal link is requested for.
 */
namespace BriveRen.Shared.DTOs;

public class PortalLinkRequest
{
    public string Email { get; set; } = string.Empty;
}
