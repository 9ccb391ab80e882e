using System.Configuration;
using ConnectTo.Foundation.Core;

namespace ConnectTo.Foundation.Business
{
    /// <summary>
    /// The program's environment: its settings and its log.
    /// </summary>
    public class Env
    {
        private static readonly Env instance = new Env();

        public static Env Instance
        {
            get { return instance; }
        }

        public Config Config { get; } = new Config();

        public Logger Logger { get; } = new Logger();
    }

    /// <summary>
    /// Settings from the program's settings file (appSettings in Connect2.exe.config).
    /// </summary>
    public class Config
    {
        /// <summary>
        /// False when the setting is missing or not a boolean.
        /// </summary>
        public bool AvatarEnabled
        {
            get
            {
                bool enabled;
                return bool.TryParse(ConfigurationManager.AppSettings["AvatarEnabled"], out enabled) && enabled;
            }
        }
    }
}
