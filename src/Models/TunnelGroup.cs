/*
 * Holds a group's display text and value; ToString returns the display text, so lists show it.
 */
namespace VpnClient.Models;

public class TunnelGroup
{
    public string DisplayName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public override string ToString() => DisplayName;
}
