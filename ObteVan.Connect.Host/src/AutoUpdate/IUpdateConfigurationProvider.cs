/*
 * Supplies the update settings that each update check uses.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    public interface IUpdateConfigurationProvider
    {
        UpdateConfiguration Provide();
    }
}
