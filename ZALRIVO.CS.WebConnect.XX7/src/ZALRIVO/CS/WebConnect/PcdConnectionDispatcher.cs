namespace ZALRIVO.CS.WebConnect
{
	// The dispatcher of one station's connections, as its connections call it: they read the station's settings.
	public class PcdConnectionDispatcher
	{
		public StationSettings StationSettings { get; set; }
	}

	public class StationSettings
	{
		public string Name { get; set; }
	}
}
