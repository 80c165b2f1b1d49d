namespace ThorFjordValidation;

/// <summary>FjordStorage's shipping-bin probe: opens, inspects or closes the shared shipping inventory and reports its native mutex.</summary>
public interface IStorageMultiplayerApi
{
    /// <summary>
    /// This mod passes "status", "open" or "close" and requires State, Mutex*, InventoryLocation
    /// and SeparateWallets in the reply.
    /// </summary>
    IDictionary<string, string> MultiplayerShippingProbe(string action);
}
