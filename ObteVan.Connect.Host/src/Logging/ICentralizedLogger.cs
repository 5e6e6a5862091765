/*
 * Records error messages in a central log.
 */
namespace ObteVan.Connect.Host.Logging
{
    public interface ICentralizedLogger
    {
        void LogError(string message);
    }
}
