/*
 * Declares the single method callers use to get the AppConfiguration.
 */
namespace CoreApi.Services
{
    public interface IAppConfigProvider
    {
        AppConfiguration GetAppConfiguration();
    }
}
