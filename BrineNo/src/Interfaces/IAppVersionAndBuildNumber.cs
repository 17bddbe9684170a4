/*
 * Contract returning the app's version number, build number and app id as strings.
 */
namespace BrineNo.Interfaces
{
    public interface IAppVersionAndBuildNumber
    {
        string GetVersionNumber();
        string GetBuildNumber();
        string GetAppId();
    }
}
