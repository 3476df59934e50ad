/*
 * Defines a plugin component whose start and stop hooks do nothing and which exposes its inherited
 * Id through a public method.
 */
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.WebFtpPlugin
{
    public class WebFtpComponent : AComponent
    {
        public WebFtpComponent() : base("ZALRIVO.CS.WebFtp", "WebFTP", 10, true, true)
        {
        }

        protected override void DoStart(ILoader loader)
        {
        }

        protected override void DoStop()
        {
        }

        /// <summary>
        /// Returns the inherited Id property as it stands, without changing it.
        /// </summary>
        public string GetId()
        {
            return Id;
        }
    }
}
