namespace Heirloom.Core.Licensing;

/// <summary>A write refused by the licence state; its Message is shown as it is.</summary>
public sealed class LicenseException(string message) : Exception(message);

public static class LicenseAccess
{
    /// <summary>Throws LicenseException when the licence state doesn't allow writing.</summary>
    public static void RequireWrite()
    {
        var state = LicenseService.ReadState();
        if (!state.CanWrite) throw new LicenseException(state.Status);
    }
}
