// Stand-in for Stardew Valley's NetMutex: a requested lock is granted, and its action run, when the game next updates it.
namespace StardewValley.Network;

public class NetMutex
{
    private Action? Acquired;

    /// <summary>
    /// No lock is held here: a new request replaces the pending one, unlike the game's mutex, which
    /// refuses requests until released.
    /// </summary>
    public void RequestLock(Action acquired) => Acquired = acquired;

    public void Update(GameLocation location)
    {
        var acquired = Acquired;
        Acquired = null;
        acquired?.Invoke();
    }
}
