// log4net reads its settings from the host's configuration file (Web.config).
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
