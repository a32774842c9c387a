using System.Runtime.CompilerServices;

// log4net reads its configuration from SendHO.exe.config (App.config).
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
[assembly: InternalsVisibleTo("SendHO.Tests")]
