// Stand-in for the maker's settings library, which is not to be had here: the settings that the
// search service reads, taken from the host's appSettings.
using System.Configuration;

namespace Melnotro.NetConfiguration.Classes
{
    public class AppsServerConfig
    {
        public string DbLocation { get { return ConfigurationManager.AppSettings["DbLocation"]; } }
        public string DbUserName { get { return ConfigurationManager.AppSettings["DbUserName"]; } }
        public string DbPassword { get { return ConfigurationManager.AppSettings["DbPassword"]; } }
        public string EdsServiceUrl { get { return ConfigurationManager.AppSettings["EdsServiceUrl"]; } }
    }

    public static class AppsServerConfigWrapper
    {
        public static readonly AppsServerConfig Instance = new AppsServerConfig();
    }
}
