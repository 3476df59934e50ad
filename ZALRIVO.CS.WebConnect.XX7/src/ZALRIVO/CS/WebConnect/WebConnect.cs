using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.WebConnect
{
	// The WebConnect component as its connections call it: they log through it.
	public class WebConnect : AComponent, ILogSource
	{
		private ILoader loader;

		public WebConnect () : base ("ZALRIVO.CS.WebConnect", "WebConnect", 5, true, true) {}

		protected override void DoStart (ILoader ldr)
		{
			loader = ldr;
		}

		protected override void DoStop ()
		{
		}

		public string ShortLogName {
			get { return "WC"; }
		}

		public LogMessageType DefaultEnabledLogMessageTypes {
			get { return LogMessageType.None; }
		}

		public LogMessageType SendsLogMessageTypes {
			get { return LogMessageType.Fatal | LogMessageType.Error | LogMessageType.Debug | LogMessageType.Trace; }
		}

		public void Log (LogMessageType type, string fmtMsg, params object[] objects)
		{
			loader.Logger.Log (this, type, fmtMsg, objects);
		}
	}
}
