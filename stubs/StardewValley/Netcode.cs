// Stand-in for the game's Netcode fields: a plain value.
namespace Netcode;

/// <summary>
/// A plain value here; the game's net fields also sync to other players.
/// </summary>
public class NetLong
{
    public long Value { get; set; }
}

public class NetString
{
    public string Value { get; set; } = "";
}
