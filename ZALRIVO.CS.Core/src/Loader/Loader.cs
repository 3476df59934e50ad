/*
 * Parses --name[=value] command-line arguments, finds plug-in components, sorts them with
 * CompComparer and starts each enabled one in that order, then keeps the calling thread in a
 * polling loop until a stop sets the loop flag. Components move between a stopped list and a
 * running list. Starting a logger component sends logging to it. Starting a configuration
 * component applies loader settings and opens one command listener, whose "ping" and "shutdown"
 * requests keep a remote client count. Settings changes, web requests and remote shutdowns all
 * lead back to StartComponent, StopComponent and Stop. Stopping runs components down in reverse
 * order, disposes those that support it and ends the main loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.Configuration;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using System.IO;
using System.Reflection;
using ZALRIVO.CS.Core.Util;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace ZALRIVO.CS.Core.Loader
{
	/// <summary>
	/// The loader is a component itself, registered through the base constructor with its own id
	/// and priority. It also provides the web settings page for enabling and disabling components,
	/// and it is the logger used until a logger component starts.
	/// </summary>
	public class Loader : AComponent, ILoader, IWebConfigContentProvider, ILogger, ILogSource
	{

		#region Constants
		private const string ID = "ZALRIVO.CS.Core.Loader";
		private const string NAME = "Loader";
		private const int PRIO = 10;
		private const bool START_BY_DEFAULT = true;
		private const bool DISABLABLE = true;
		private const string SHORT_LOG_NAME = "LDR";
		#endregion
		
		#region Internal member variables
		/// <summary>
		/// Holds the one settings-page extension built by InitConfigExtensions during start; set to
		/// null again in DoStop.
		/// </summary>
		private WebConfigExtension[] settingsPageExts;
		/// <summary>
		/// StartComponent and StopComponent move components between this list and
		/// stoppedComponents.
		/// </summary>
		private List<IComponent> runningComponents = new List<IComponent>();
		private List<IComponent> stoppedComponents = new List<IComponent>();
		/// <summary>
		/// Target of log calls: this loader until an ILogger component starts, and this loader
		/// again once that component stops.
		/// </summary>
		private ILogger logger;
		private IConfiguration config;
		/// <summary>
		/// Created anew in each DoStart and set to null in DoStop, so members that read it
		/// (IsComponentEnabled, CommandPort) need a started loader.
		/// </summary>
		private LoaderMemento settings;
		/// <summary>
		/// Created by the first configuration component that starts; only one is ever kept.
		/// </summary>
		private LoaderCommandListener cmdListener;
		/// <summary>
		/// Polled by MainLoop every 500 ms; set in DoStop's finally block, so the loop ends even if
		/// stopping throws.
		/// </summary>
		private bool shutdownMainLoop = false;
		/// <summary>
		/// Set when the command listener fails to start; it skips the remaining component starts
		/// and makes DoPostStart stop the loader.
		/// </summary>
		private bool shutdown = false;
		/// <summary>
		/// True when --remote was given; only then can a remote "shutdown" request stop the loader.
		/// </summary>
		private bool startedRemotely = false;
		/// <summary>
		/// Raised on each "ping" and lowered on each "shutdown" through Interlocked.
		/// </summary>
		private int remoteClientCount = 0;
		#endregion

		#region Public member variables
		public string ShortLogName {
			get { return SHORT_LOG_NAME; }
		}

		public LogMessageType DefaultEnabledLogMessageTypes
		{
			get { return LogMessageType.All; }
		}

		public LogMessageType SendsLogMessageTypes
		{
			get { return LogMessageType.Fatal | LogMessageType.Error | LogMessageType.Warning | LogMessageType.Info | LogMessageType.Debug | LogMessageType.Entry | LogMessageType.IPC; }
		}
		#endregion

		#region Loader member variables
		/// <summary>
		/// Option names without the leading dashes; a flag without '=' maps to an empty string, so
		/// a non-null lookup means the option is present.
		/// </summary>
		private NameValueCollection arguments;
		private ITaskRunner uiContext;
		private IPAddress commandListenerIp = null;
		/// <summary>
		/// Instance returned by GetLoader; null until a constructor finishes.
		/// </summary>
		private static Loader loader = null;
		#endregion

		#region EventHandling
		private ComponentStateChangedHandler componentStartedField;
		private ComponentStateChangedHandler componentStoppedField;
		private ComponentStateChangedHandler stoppingComponentField;
		private StartedUpHandler startedUpField;
		#endregion

		#region Constructor
		/// <summary>
		/// Each argument must have the form --name or --name=value. For example,
		/// "--startupDelay=3000" stores startupDelay -&gt; "3000" and the constructor then sleeps
		/// 3000 ms, while "--remote" stores remote -&gt; "". An argument without "--", a bare "--",
		/// or one starting with "--=" goes to InvalidArgument.
		/// </summary>
		public Loader(string[] args, ITaskRunner uiContext) : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE) {
			if (args == null)
				args = new string[0];

			this.uiContext = uiContext;
			this.logger = this; //when starting up, the loader is the only logger

			arguments = new NameValueCollection();

			foreach (string a in args) {
				if (!a.StartsWith("--"))
					InvalidArgument (a);
				
				string arg = a.Substring (2);
				
				if (arg.Length == 0)
					InvalidArgument (a);
				
				// Only the first '=' splits the argument, so "--a=b=c" stores a -> "b=c".
				int offset = arg.IndexOf ('=');
				if (offset == 0)
					InvalidArgument (a);
				else if (offset > 0) {
					string val = arg.Substring (offset + 1);
					arg = arg.Substring(0, offset);	
					
					// NameValueCollection.Add keeps repeated names, and the indexer reads them
					// back as one comma-joined value.
					arguments.Add (arg, val);
				} else arguments.Add (arg, String.Empty);

			}

			if (arguments["remote"] != null)
				startedRemotely = true;
			
			if (arguments["startupDelay"] != null)
			{
				try
				{
					// A value that int.Parse or Thread.Sleep rejects is swallowed by the empty
					// catch, and startup goes on without a delay.
					Thread.Sleep(int.Parse(arguments["startupDelay"]));
				}
				catch
				{ }
			}

			// GetLoader returns null until this assignment runs.
			loader = this; // last statement of constructor
		}

		public static ILoader GetLoader() {
			return loader;
		}

		/// <summary>
		/// Writes the bad argument to the console, then aborts the calling thread.
		/// </summary>
		private void InvalidArgument (string arg) {
			System.Console.WriteLine("Invalid argument: " + arg);
			Thread.CurrentThread.Abort();
		}		
		#endregion
		
		#region Internal Methods
		/// <summary>
		/// Instantiates every ILoadable the PlugInLoader finds, puts them all in the stopped list,
		/// sorts it with CompComparer, and starts the enabled ones in that order. It loops over an
		/// array copy because StartComponent removes entries from stoppedComponents. Once shutdown
		/// is set, the remaining components are skipped.
		/// </summary>
		private void LoadAndStartComponents() {
			PlugInLoader pil = new PlugInLoader(this, this);

			List<ILoadable> loadables = pil.FindAndInstantiate<ILoadable>();

			foreach (IComponent comp in loadables)
			{
				stoppedComponents.Add(comp);
			}

			stoppedComponents.Sort(CompComparer.Instance);
			IComponent[] comps = stoppedComponents.ToArray();

			foreach (IComponent comp in comps)
			{
				if (!shutdown && settings.IsComponentEnabled(comp))
				{
					StartComponent (comp);

					// A configuration component that has started is then passed this loader and
					// the settings object through GetSettings.
					if (comp is IConfiguration) {
						((IConfiguration)comp).GetSettings(this, settings);
					}

				}
			}
		}

		/// <summary>
		/// The component must be in the stopped list; if not, a Fatal message is logged and the
		/// method throws. Any exception from Start or the later setup is caught: the component is
		/// disabled in settings and a Fatal message is logged, so one failing component does not
		/// end the rest of the startup.
		/// </summary>
		private void StartComponent(IComponent comp)
		{
			logger.Log(this, LogMessageType.Debug | LogMessageType.Entry, "StartComponent (" + comp.Id + ")");

			if (!this.stoppedComponents.Contains(comp))
			{
				string msg = "Can't start component " + comp.Name + ". Component not in list of stopped components.";
				logger.Log(this, LogMessageType.Fatal, msg);
				throw new InvalidOperationException(msg);
			}

			try
			{
				comp.Start(this);

				stoppedComponents.Remove(comp);
				runningComponents.Add(comp);

				// An ILogger component becomes the log target at once. Because of the else, a
				// component that is both ILogger and IConfiguration is handled only as a logger.
				if (comp is ILogger)
					this.logger = (ILogger)comp;
				else if (comp is IConfiguration)
				{
					config = (IConfiguration)comp;
					// Applying the configuration can stop running components that it disables.
					ApplyConfiguration(config);

					//handle command listeners -> first component implementing IConfiguration also starts CommandListener
					//we only need one command listener
					if (cmdListener == null)
					{
						cmdListener = new LoaderCommandListener(this, new RemoteCommandHandler(HandleRemoteRequest));
						// If the listener cannot start, shutdown is flagged and the method returns
						// without firing ComponentStarted; the component remains in the running
						// list.
						if (!cmdListener.Start())
						{
							this.shutdown = true;
							return;
						}
					}
				}

				FireComponentStarted(comp);
			}
			catch (Exception ex)
			{
				settings.SetComponentEnabled(comp, false);
				string msg = "Can't start component " + comp.Name + "Error: " + ex.Message;
				logger.Log(this, LogMessageType.Fatal, msg);
				
			}
		}

		/// <summary>
		/// Stops the running components in reverse CompComparer order. It then disposes every
		/// stopped component, including the ones just stopped, also in reverse order, logs any
		/// dispose errors, and finally empties the stopped list.
		/// </summary>
		private void UnloadAllComponents()
		{
			runningComponents.Sort(CompComparer.Instance);
			runningComponents.Reverse();
			// Iterates a copy because StopComponent moves each item from runningComponents to
			// stoppedComponents.
			IComponent[] comps = runningComponents.ToArray ();
			foreach (IComponent c in comps)
			{
				StopComponent(c);
			}

			stoppedComponents.Sort(CompComparer.Instance);
			stoppedComponents.Reverse();
			comps = stoppedComponents.ToArray ();
			foreach (IComponent c in comps)	{
				try	{
					if (c is System.IDisposable)
						(c as System.IDisposable).Dispose ();
				}
				catch (Exception ex) {
					string msg = "Can't dispose component " + c.Name + ". Error: " + ex.Message;
					logger.Log(this, LogMessageType.Error, msg);
				}
			}

			stoppedComponents.Clear();
		}



		/// <summary>
		/// Fires StoppingComponent before anything changes, clears the logger or configuration
		/// reference if this component provided it, then calls Stop. If Stop throws, the error is
		/// logged, but the component is still moved to the stopped list and ComponentStopped still
		/// fires.
		/// </summary>
		private void StopComponent(IComponent comp)
		{
			FireStoppingComponent (comp);

			// Because the logger is reset first, the "Stopping" message below is not sent to the
			// logger component being stopped.
			if (comp is ILogger)
				this.logger = this;
			else if (comp is IConfiguration)
				this.config = null;

			try
			{
				logger.Log(this, LogMessageType.IPC, "Stopping component '{0}'..", comp.Name);
				comp.Stop();
				
			}
			catch (Exception ex)
			{
				string msg = "Can't stop component " + comp.Name + "Error: " + ex.Message ;
				logger.Log(this, LogMessageType.Error, msg);
			}

			runningComponents.Remove(comp);
			stoppedComponents.Add(comp);

			FireComponentStopped(comp);
		}

		/// <summary>
		/// Lets settings read the configuration; only when the set of enabled components changed
		/// does it stop running components that are now disabled. Components that became enabled
		/// are not started here.
		/// </summary>
		private void ApplyConfiguration(IConfiguration config)
		{
			Logger.Log(this, LogMessageType.Debug, "Applying settings to loader");
			bool enabledChanged = this.settings.ApplyConfiguration(config);

			if (!enabledChanged)
				return;

			IComponent[] comps = runningComponents.ToArray();
			foreach(IComponent comp in comps)
			{
				if (!settings.IsComponentEnabled(comp))
					StopComponent(comp);
			}
		}


		/// <summary>
		/// Reacts to a settings change for one component: it starts the component if it is enabled
		/// and stopped, stops it if it is disabled and running, and does nothing otherwise.
		/// </summary>
		private void ComponentSettingsChangedHandler(IComponent comp)
		{
			if (settings.IsComponentEnabled(comp) && stoppedComponents.Contains(comp))
			{
				this.StartComponent(comp);
			} 
			else if (!settings.IsComponentEnabled(comp) && runningComponents.Contains(comp))
			{
				StopComponent(comp);
			}
		}

		/// <summary>
		/// Text callback for the command listener. For example, with --remote, two clients each
		/// send "ping" (count 2); the first "shutdown" leaves 1 and the loader keeps running, the
		/// second leaves 0 and Stop is called. Without --remote, "shutdown" only lowers the count.
		/// </summary>
		private string HandleRemoteRequest(string req)
		{
			if (!IsRunning)
				return "Error: Core is not ready/running";

			switch(req)
			{
				case "ping":
					Interlocked.Increment(ref remoteClientCount);
					return "pong";
				case "shutdown" :
					Interlocked.Decrement (ref remoteClientCount);
					if (this.startedRemotely && remoteClientCount == 0)
						Stop();
					return "OK";
				default:
					this.Logger.Log(this, LogMessageType.Entry | LogMessageType.Debug, "Unknown request from remote client '{0}'", req);
					return "Error: Unknown request '" + req + "'";
			}
		}
		#endregion
		
		#region Public Methods

		#region Core specific functions for external commands.
		/// <summary>
		/// Stop shuts down all components before the process is killed; any failure of the kill is
		/// ignored.
		/// </summary>
		public void Shutdown()
		{
			Stop();

			// Kill this process, since this loader.MainLoop() will not return if
			// called from GUILoader because of "Application.Start" not returning
			// but we also cannot return since this call may not be on UI thread.
			try
			{
				Process currentProcess = Process.GetCurrentProcess ();
				currentProcess.Kill ();
			}
			catch { }
		}

		/// <summary>
		/// Builds a new array with the loader first and then the running components in list order,
		/// so callers never hold the internal list.
		/// </summary>
		public IComponent[] GetRunningComponents () {
			List<IComponent> comps = new List<IComponent>();
			comps.Add(this); //Loader is part of "runningComponents"
			foreach (IComponent c in runningComponents)
				comps.Add(c);

			return comps.ToArray(); 
		}
		
		/// <summary>
		/// Returns the first running component, in list order, that implements the type, or null;
		/// stopped components are not searched.
		/// </summary>
		public IComponent GetComponentByInterface(Type type)
		{
			foreach (IComponent comp in runningComponents)
			{
				if (comp.ImplementsInterface(type))
					return comp;
				}

			return null;
		}


		/// <summary>
		/// Collects every running match; returns an empty array when nothing matches.
		/// </summary>
		public IComponent[] GetComponentsByInterface(Type type)
		{
			List<IComponent> comps = new List<IComponent>();
			foreach (IComponent comp in runningComponents)
			{
				if (comp.ImplementsInterface(type))
					comps.Add(comp);
			}

			return comps.ToArray();
		}
		
		#endregion

		/// <summary>
		/// Blocks the caller: it hooks the unhandled-exception reporter, starts the loader and its
		/// components, sleeps in 500 ms steps until DoStop sets shutdownMainLoop, and then unhooks
		/// the reporter.
		/// </summary>
		public void MainLoop () {
			AppDomain currentDomain = AppDomain.CurrentDomain;

			// show unhandled exception messages
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler (Loader.HandleUnhandledException);

			Start (this);

			while (!shutdownMainLoop)
			{
				try {
					Thread.Sleep (500);
				} catch {}
			}

			// A new delegate instance can remove the handler because delegate equality compares
			// target and method.
			currentDomain.UnhandledException -= new UnhandledExceptionEventHandler (Loader.HandleUnhandledException);
		}

		/// <summary>
		/// Writes a timestamped report of the exception and its stack trace to standard error and
		/// appends it to a file at the file-system root. Any error while writing the file is
		/// ignored.
		/// </summary>
		private static void HandleUnhandledException (object sender, UnhandledExceptionEventArgs args) {
			Exception ex = (Exception)args.ExceptionObject;

			string msg = String.Format ("{0} Unhandled Exception caught: {1}, isTerminating: {2}\nMessage: {3}\nStackTrace:\n{4}\nInnerExeption:\n {5}",
			                            DateTime.Now, ex.GetType(), args.IsTerminating, ex.Message, ex.StackTrace,ex.InnerException);
			
			System.Console.Error.WriteLine (msg);
			string file = Path.Combine (Path.DirectorySeparatorChar.ToString (), "ZALRIVO.Net_UnhandledException.txt");

			try {
				using (StreamWriter sw = File.AppendText (file)) {
					sw.WriteLine (msg);
				}
			}
			catch {}
		}

		/// <summary>
		/// Returns the runner given to the constructor; throws when it was null, as it is when
		/// started through Main.
		/// </summary>
		public ITaskRunner GetUIContextRunner () {
			if (uiContext == null) {
				throw new InvalidOperationException ("No UI context available.");
			}

			return uiContext;
		}
		#endregion
		
		#region Class Code Start/Stop
		/// <summary>
		/// Sets the working directory to the application path, clears shutdown, creates new
		/// settings and the settings-page extension, then loads and starts the components. If the
		/// listener failed, it returns before logging success and before subscribing to settings
		/// changes, and DoPostStart checks the same flag.
		/// </summary>
		protected override void DoStart (ILoader loader)
		{
			Directory.SetCurrentDirectory (Util.Environment.AppPath);
			this.shutdown = false;

			settings = new LoaderMemento(this);

			this.InitConfigExtensions();

			LoadAndStartComponents();

			if (this.shutdown)
				return;

			logger.Log(this, LogMessageType.IPC, "======== SCS {0} started up successfully ========", Assembly.GetExecutingAssembly().GetName().Version.ToString());

			// Subscribed last, so settings changes made during the first starts, such as disabling
			// a component whose start failed, do not reach the handler.
			settings.ComponentSettingsChanged += new ComponentSettingsChangedHandler(this.ComponentSettingsChangedHandler);
		}


		/// <summary>
		/// Stops the command listener, unsubscribes from settings changes, unloads all components
		/// and drops settings and extensions. The finally block releases MainLoop even if any step
		/// throws.
		/// </summary>
		protected override void DoStop ()
		{
			try
			{
				logger.Log(this, LogMessageType.Info, "======== Shutting down SCS... ========");

				//Stop cmdListener
				try
				{
					// The empty catch also covers a listener that was never created.
					cmdListener.Stop();
				}
				catch
				{
				}
				cmdListener = null;

				settings.ComponentSettingsChanged -= new ComponentSettingsChangedHandler(this.ComponentSettingsChangedHandler);
				UnloadAllComponents ();
				settings = null;
				settingsPageExts = null;
			}
			finally
			{
				shutdownMainLoop = true;
			}
		}

		/// <summary>
		/// Runs after start: if the listener failed, it stops everything instead of firing
		/// StartedUp.
		/// </summary>
		protected override void DoPostStart()
		{
			if (this.shutdown)
			{
				this.Stop();
				return;
			}

			this.FireStartedUp();
		}
		#endregion
		
		#region IWebConfigContentProvider Members
		/// <summary>
		/// Start and main pages get no content from the loader; only SettingsPageExtensions returns
		/// entries.
		/// </summary>
		public WebConfigExtension[] StartPageExtensions
		{
			get { return null; }
		}

		public WebConfigMainPageExtension[] MainPageExtensions
		{
			get { return null; }
		}

		public WebConfigExtension[] SettingsPageExtensions
		{
			get { return settingsPageExts; }
		}

		/// <summary>
		/// Chooses the handler by the last URI segment: "/x/GetLoaderSettings" calls
		/// HandleGetLoaderSettings. Any other name, including one with a trailing slash, throws
		/// HttpRequestException("404").
		/// </summary>
		public void HandleWebRequest(IHttpRequest request)
		{
			Uri uri = request.Uri;
			string file = uri.Segments[uri.Segments.Length - 1];

			switch (file)
			{
				case "GetLoaderSettings":
					HandleGetLoaderSettings(request);
					break;
				case "SetLoaderSettings":
					HandleSetLoaderSettings(request);
					break;
				case "Shutdown":
					HandleShutdown(request);
					break;
				default:
					throw new HttpRequestException("404");
			}
		}

		/// <summary>
		/// Reads the post variable "newSettings" as lines of the form "id|flag"; flag "1" enables
		/// and any other value disables. For example, "a|1\nb|0" enables a and disables b. An
		/// unknown id or a component that cannot be disabled throws "400", and a trailing newline
		/// yields an empty id that also gives 400. Lines handled before a failure stay applied.
		/// </summary>
		public void HandleSetLoaderSettings(IHttpRequest request)
		{
			string settingsStr = request.GetPostVar("newSettings");

			// This local array hides the settings field within this method.
			string[] settings= settingsStr.Split('\n');

			foreach (string s in settings)
			{
				string[] compInf = s.Split('|');

				try
				{
					IComponent comp = GetComponentById(compInf[0]);
					if (!comp.Disabable)
					{
						this.Logger.Log(this, LogMessageType.Entry | LogMessageType.Debug, "SetLoaderSettings, someone tryied to enable/disable not disableable component ", settings[0]);
						throw new HttpRequestException("400");
					}
				}
				catch
				{
					// This catch also turns the 400 thrown above, and GetComponentById's not-found
					// exception, into the same 400.
					throw new HttpRequestException("400");
				}

				try
				{
					// A line without '|' fails here on compInf[1]; the client gets the error text
					// and the remaining lines are not processed.
					bool enabled = (compInf[1] == "1") ? true : false;

					this.SetComponentEnabled(compInf[0], enabled);
				}
				catch (Exception ex)
				{
					this.Logger.Log(this, LogMessageType.Entry | LogMessageType.Debug, "SetLoaderSettings, error while changeing component state: ", ex.Message);
					request.Response.SendStringResponse("Error while changeing state of component " + compInf[0], ".txt");
					return;
				}
			}

			request.Response.SendStringResponse ("", ".txt");

		}

		/// <summary>
		/// Lists every disablable component, running or stopped, sorted by name, as
		/// "id|name|running" lines with 1 or 0, joined by '\n' with no trailing newline. For
		/// example, two components give "a|Alpha|1\nb|Beta|0".
		/// </summary>
		public void HandleGetLoaderSettings(IHttpRequest request)
		{					
			List<IComponent> comps = new List<IComponent>();

			foreach (IComponent c in runningComponents)
			{
				if (c.Disabable)
					comps.Add(c);
			}

			foreach (IComponent c in stoppedComponents)
			{
				if (c.Disabable)
					comps.Add(c);
			}
			comps.Sort(new CompNameComparer());


			StringBuilder sb = new StringBuilder ();

			bool first = true;
			foreach (IComponent c in comps)
			{
				if (first)
					first = false;
				else
					sb.Append('\n');
				
				sb.AppendFormat (CultureInfo.InvariantCulture, "{0}|{1}|{2}", c.Id, c.Name, c.IsRunning ? "1" : "0");
			}

			request.Response.SendStringResponse(sb.ToString (), ".txt");
		}

		/// <summary>
		/// The reply is sent before the worker thread is created; StopAsync waits 2 s, then
		/// Shutdown stops everything and kills the process.
		/// </summary>
		public void HandleShutdown(IHttpRequest request)
		{
			request.Response.SendStringResponse ("Shutdown complete.", ".txt");

			Thread t = new Thread (new ThreadStart (this.StopAsync));
			t.Start ();
		}

		private void StopAsync () {
			Thread.Sleep (2000);

			Shutdown ();
		}
		
		/// <summary>
		/// Builds a one-element array whose entry carries the loader's id and name and this loader
		/// as provider.
		/// </summary>
		private void InitConfigExtensions()
		{
			settingsPageExts = new WebConfigExtension[1] { 
					new WebConfigExtension(Loader.ID, Loader.NAME, 100, this, true),};
		}
		#endregion
		
		#region Params for ILoader (statt component)

		/// <summary>
		/// Both throw InvalidOperationException for an unknown id and read settings, which is null
		/// while the loader is stopped.
		/// </summary>
		public bool IsComponentEnabled (string compId)
		{
			IComponent comp = GetComponentById(compId);
			return this.settings.IsComponentEnabled(comp);
		}

		/// <summary>
		/// Only records the flag; the start or stop itself is left to
		/// ComponentSettingsChangedHandler, which is subscribed to
		/// settings.ComponentSettingsChanged.
		/// </summary>
		public void SetComponentEnabled (string compId, bool enabled)
		{
			IComponent comp = GetComponentById(compId);
			this.settings.SetComponentEnabled(comp, enabled);
		}

		/// <summary>
		/// Searches the running list first, then the stopped list, and returns the first component
		/// whose Id is equal (ordinal comparison); throws if none matches.
		/// </summary>
		private IComponent GetComponentById(string compId)
		{
			foreach (IComponent comp in this.runningComponents)
			{
				if (comp.Id == compId)
					return comp;
			}

			foreach (IComponent comp in this.stoppedComponents)
			{
				if (comp.Id == compId)
					return comp;
			}

			throw new InvalidOperationException("No component with id '" + compId + "' found");
		}

		/// <summary>
		/// Both pass through to settings, so they work only between DoStart and DoStop.
		/// </summary>
		public int CommandPort
		{
			get { return this.settings.CommandPort; }
			set { this.settings.CommandPort = value; }
		}

		public IPAddress CommandListenerIp
		{
			get { return this.settings.CommandListenerIp; }
			set { this.settings.CommandListenerIp = value; }
		}

#endregion

		#region Events
		/// <summary>
		/// Lock-free add and remove: read the current delegate, build the combined one and publish
		/// it with CompareExchange. If another thread changed the field in the meantime, retry with
		/// that value.
		/// </summary>
		public event ComponentStateChangedHandler ComponentStarted
		{
			add
			{
				ComponentStateChangedHandler oldHandler;
				ComponentStateChangedHandler currentHandler = this.componentStartedField;
				do
				{
					oldHandler = currentHandler;
					ComponentStateChangedHandler newHandler = (ComponentStateChangedHandler)Delegate.Combine(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<ComponentStateChangedHandler>(ref this.componentStartedField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
			remove
			{
				ComponentStateChangedHandler oldHandler;
				ComponentStateChangedHandler currentHandler = this.componentStartedField;
				do
				{
					oldHandler = currentHandler;
					ComponentStateChangedHandler newHandler = (ComponentStateChangedHandler)Delegate.Remove(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<ComponentStateChangedHandler>(ref this.componentStartedField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
		}

		/// <summary>
		/// Same compare-and-swap loop as ComponentStarted, applied to componentStoppedField.
		/// </summary>
		public event ComponentStateChangedHandler ComponentStopped
		{
			add
			{
				ComponentStateChangedHandler oldHandler;
				ComponentStateChangedHandler currentHandler = this.componentStoppedField;
				do
				{
					oldHandler = currentHandler;
					ComponentStateChangedHandler newHandler = (ComponentStateChangedHandler)Delegate.Combine(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<ComponentStateChangedHandler>(ref this.componentStoppedField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
			remove
			{
				ComponentStateChangedHandler oldHandler;
				ComponentStateChangedHandler currentHandler = this.componentStoppedField;
				do
				{
					oldHandler = currentHandler;
					ComponentStateChangedHandler newHandler = (ComponentStateChangedHandler)Delegate.Remove(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<ComponentStateChangedHandler>(ref this.componentStoppedField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
		}

		/// <summary>
		/// Same compare-and-swap loop, applied to stoppingComponentField.
		/// </summary>
		public event ComponentStateChangedHandler StoppingComponent
		{
			add
			{
				ComponentStateChangedHandler oldHandler;
				ComponentStateChangedHandler currentHandler = this.stoppingComponentField;
				do
				{
					oldHandler = currentHandler;
					ComponentStateChangedHandler newHandler = (ComponentStateChangedHandler)Delegate.Combine(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<ComponentStateChangedHandler>(ref this.stoppingComponentField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
			remove
			{
				ComponentStateChangedHandler oldHandler;
				ComponentStateChangedHandler currentHandler = this.stoppingComponentField;
				do
				{
					oldHandler = currentHandler;
					ComponentStateChangedHandler newHandler = (ComponentStateChangedHandler)Delegate.Remove(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<ComponentStateChangedHandler>(ref this.stoppingComponentField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
		}

		/// <summary>
		/// Same compare-and-swap loop, applied to startedUpField.
		/// </summary>
		public event StartedUpHandler StartedUp
		{
			add
			{
				StartedUpHandler oldHandler;
				StartedUpHandler currentHandler = this.startedUpField;
				do
				{
					oldHandler = currentHandler;
					StartedUpHandler newHandler = (StartedUpHandler)Delegate.Combine(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<StartedUpHandler>(ref this.startedUpField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
			remove
			{
				StartedUpHandler oldHandler;
				StartedUpHandler currentHandler = this.startedUpField;
				do
				{
					oldHandler = currentHandler;
					StartedUpHandler newHandler = (StartedUpHandler)Delegate.Remove(oldHandler, value);
					currentHandler = System.Threading.Interlocked.CompareExchange<StartedUpHandler>(ref this.startedUpField, newHandler, oldHandler);
				}
				while (currentHandler != oldHandler);
			}
		}

		/// <summary>
		/// Each Fire helper calls the subscribers if there are any and logs any exception a handler
		/// throws instead of passing it on. A throwing handler stops the later handlers in the list
		/// from running.
		/// </summary>
		private void FireComponentStarted(IComponent comp)
		{
			try
			{
				if (this.componentStartedField != null)
					this.componentStartedField(this, comp);
			}
			catch (Exception ex)
			{
				string msg = "Error while firing ComponentStarted event. Error: " + ex.Message;
				logger.Log(this, LogMessageType.Error, msg);
			}
		}

		private void FireStoppingComponent(IComponent comp)
		{
			try
			{
				if (this.stoppingComponentField != null)
					this.stoppingComponentField(this, comp);
			}
			catch (Exception ex)
			{
				string msg = "Error while firing StoppingComponent event. Error: " + ex.Message;
				logger.Log(this, LogMessageType.Error, msg);
			}
		}

		private void FireComponentStopped(IComponent comp)
		{
			try
			{
				if (this.componentStoppedField != null)
					this.componentStoppedField(this, comp);
			}
			catch (Exception ex)
			{
				string msg = "Error while firing ComponentStopped event. Error: " + ex.Message;
				logger.Log(this, LogMessageType.Error, msg);
			}
		}

		private void FireStartedUp()
		{
			try
			{
				if (this.startedUpField != null)
					this.startedUpField(this);
			}
			catch (Exception ex)
			{
				string msg = "Error while firing StartedUp event. Error: " + ex.Message;
				logger.Log(this, LogMessageType.Error, msg);
			}
		}

		#endregion

		#region ILogSource & ILogger Members


		/// <summary>
		/// Echoes the message to the console when --logToConsole was given, and forwards it only
		/// when a logger component is active. While the loader is its own logger, messages reach
		/// the console or nowhere.
		/// </summary>
		public void Log(ILogSource src, LogMessageType type, string fmtMsg, params object[] objects)
		{
			if (this.arguments["logToConsole"] != null)
				System.Console.WriteLine(fmtMsg, objects);
			
			if (logger != this)
				this.logger.Log(src, type, fmtMsg, objects);
		}

		/// <summary>
		/// Always returns an empty array.
		/// </summary>
		public string[] GetLatestLogMessages(int lines, bool reverse)
		{
			//We don't need this here
			return new string[0];
		}
		#endregion

		/// <summary>
		/// Returns the loader, not the logger field, so every call goes through Log and its console
		/// echo.
		/// </summary>
		public ILogger Logger
		{
			get { return this; }
		}

		public IConfiguration Configuration
		{
			get { return this.config; }
		}

		public NameValueCollection Arguments
		{
			get { return this.arguments; }
		}

		/// <summary>
		/// The constructor parses the arguments, applies any startup delay and registers the
		/// instance for GetLoader.
		/// </summary>
		private static void Main(string[] args)
		{
			Loader l = new Loader(args, null);
		}

		/// <summary>
		/// Sorts by Name with string.CompareTo, which is culture-sensitive; used for the settings
		/// list.
		/// </summary>
		public class CompNameComparer : IComparer<IComponent>
		{
			public int Compare(IComponent x, IComponent y)
			{
				return x.Name.CompareTo(y.Name);
			}
		}
	}
}
