/*
 * Chooses whether update signatures go unchecked, failures are only logged, or failures stop the
 * update.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    public enum SignatureCheckingMode
    {
        Disabled,
        Warning,
        Blocking
    }
}
