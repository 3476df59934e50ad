/*
 * Serves the account management settings page and its API through the web configuration, and
 * answers access checks for other components from the account list held in a Memento. Starting
 * creates the Memento, which loads saved accounts through the loader's configuration, and builds a
 * single settings page extension; stopping drops both. Web requests whose last path segment is
 * GetSettings, SetSettings or GetPlugins are answered as JSON or text, and any other path is
 * served as an embedded resource. The access checks look users up case-insensitively in the
 * Memento's dictionary and treat a stopped component as unrestricted.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ZALRIVO.CS.Utils.Data.Json;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Component;
using ZALRIVO.CS.Core.Interfaces.WebConfig;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.Core.Interfaces.AccountManager;

namespace ZALRIVO.CS.Core.AccountManager
{
	/// <summary>
	/// The Account Manager Configuration Component.
	/// </summary>
	public class AccountManagerComponent : AComponent, ILoadable, ILogSource, IWebConfigContentProvider, IAccountManager
	{
		#region Component parameters.
		/// <summary>
		/// ID is also the marker HandleWebRequest searches for in request URIs, and it matches the
		/// start of the embedded resource names served there.
		/// </summary>
		private const string ID                 = "ZALRIVO.CS.Core.AccountManager";
		private const string NAME               = "AccountManager";
		private const int    PRIO               = 10;
		private const bool   START_BY_DEFAULT   = true;
		private const bool   DISABLABLE         = true;
		#endregion Component parameters.


		#region Logger parameters.
		private const string SHORT_LOG_NAME     = "ACM";
		#endregion Logger parameters.


		#region Attributes.
		private WebConfigExtension[] startPageExts;
		private WebConfigMainPageExtension[] mainPageExts;
		private WebConfigExtension[] settingsPageExts;
		/// <summary>
		/// Null while stopped; IsAccessRestricted and HasAdminRights check IsRunning before
		/// reaching it.
		/// </summary>
		private Memento settings;
		private ILoader loader;
		#endregion


		#region Constructor and component methods.
		/// <summary>
		/// Constructor.
		/// </summary>
		public AccountManagerComponent() : base(ID, NAME, PRIO, START_BY_DEFAULT, DISABLABLE) {}


		protected override void DoStart(ILoader ldr)
		{
			// The loader must be set before the Memento is built, because the Memento reads the
			// configuration through it and reports restore errors through this component's Log,
			// which uses this field.
			this.loader  = ldr;
			this.settings = new Memento(loader, this);
			InitExtensions();
		} // DoStart()


		protected override void DoStop()
		{
			// AComponent.Stop has already marked the component as not running, so the access
			// checks return their unrestricted answers without touching the cleared settings.
			this.startPageExts    = null;
			this.mainPageExts     = null;
			this.settingsPageExts = null;
			this.settings         = null;
			this.loader           = null;
		} // DoStop()
		#endregion Constructor and component methods.


		#region Logging methods.
		/// <summary>
		/// Specifies the log messages shown in the log display.
		/// </summary>
		public string ShortLogName
		{
			get { return SHORT_LOG_NAME; }
		} // ShortLogName


		/// <summary>
		/// Default enabled LogMessageTypes.
		/// </summary>
		public LogMessageType DefaultEnabledLogMessageTypes
		{
			get { return LogMessageType.None; }
		} // DefaultEnabledLogMessageTypes


		/// <summary>
		/// Specifies which message types this component may log.
		/// </summary>
		public LogMessageType SendsLogMessageTypes
		{
			get { return  LogMessageType.Error | LogMessageType.Warning | LogMessageType.Debug | LogMessageType.Param | 
						  LogMessageType.Telegram | LogMessageType.Comm | LogMessageType.Timing | LogMessageType.Trace;}
		} // SendsLogMessageTypes
		#endregion Logging methods.


		#region IWebConfigContentProvider implementation.
		/// <summary>
		/// Returns the Start Page Extensions of this provider.
		/// </summary>
		public WebConfigExtension[] StartPageExtensions { get{ return startPageExts; }}


		/// <summary>
		/// Returns the Main Page Extensions of this provider.
		/// </summary>
		public WebConfigMainPageExtension[] MainPageExtensions { get{ return mainPageExts; }}


		/// <summary>
		/// Returns the Settings Page Extensions of this provider.
		/// </summary>
		public WebConfigExtension[] SettingsPageExtensions { get{ return settingsPageExts; }}


		/// <summary>
		/// Services a web request on behalf of this component.
		/// </summary>
		/// <param name="request">
		/// Web request to be serviced.
		/// </param>
		public void HandleWebRequest(IHttpRequest request)
		{
			// Example: a URI ending in "/ZALRIVO.CS.Core.AccountManager/index.html" leaves
			// "/index.html" after the cut, its last segment "index.html" matches no API name, and
			// the slash-to-dot step yields the resource
			// "ZALRIVO.CS.Core.AccountManager.Resources.Web.index.html".
			string uri = request.DecodedAbsoluteUri;

			// Remove leading part of request.
			uri = uri.Substring(uri.IndexOf(ID) + ID.Length);

			// Check if this is a settings API request
			string apiFunctionName = uri.Substring(uri.LastIndexOf('/') + 1);
			// Only the last path segment is compared, so a deeper path such as
			// ".../sub/GetSettings" also reaches the API.
			switch (apiFunctionName)
			{
				case "GetSettings":
					GetSettings(request);
					return;
				case "SetSettings":
					SetSettings(request);
					return;
				case "GetPlugins":
					GetPlugins(request);
					return;
			}

			// Convert slashes in url to dots for assembly resource selection.
			uri = uri.Replace('/', '.');

			// Try to serve the resource.
			request.Response.SendFileFromAssembly("ZALRIVO.CS.Core.AccountManager.Resources.Web" + uri);
		} // HandleWebRequest()


		private void GetSettings(IHttpRequest request)
		{
			string settingsJson = settings.GetJsonSettings();
			request.Response.SendStringResponse(settingsJson, ".json");
		}

		/// <summary>
		/// Always replies with the settings in effect after the attempt, a message and a success
		/// flag; a request with a missing or empty "settings" post variable is reported as a
		/// failure through the same reply.
		/// </summary>
		private void SetSettings(IHttpRequest request)
		{
			string jsonMsg, jsonSuccess;

			try
			{
				string settingsJson = request.GetPostVar("settings");
				if (string.IsNullOrEmpty(settingsJson))
				{
					throw new Exception("No settings in request.");
				}

				// Invalid JSON or a bad structure throws before the Memento replaces its data, so
				// the reply then carries the previous settings.
				settings.SetSettingsFromJson(settingsJson);
				jsonMsg = "Settings applied successfully";
				jsonSuccess = "true";
			}
			catch (Exception e)
			{
				// The exception text goes through EscapeJson below, so quotes or line breaks in it
				// keep the reply valid JSON.
				jsonMsg     = e.Message;
				jsonSuccess = "false";
			}

			// Send response
			string jsonResponse = 
				String.Format(
					"{{ \"settings\": {0}, \"msg\": \"{1}\", \"success\": {2} }}",
					this.settings.GetJsonSettings(),
					EscapeJson(jsonMsg),
					jsonSuccess
				);
			request.Response.SendStringResponse(jsonResponse, ".json");
		}

		/// <summary>
		/// Lists the ids of running components that implement
		/// IAccountManagerComponentConfigProvider as a JSON array of objects with an "Id" property;
		/// a component whose IsRunning check throws is left out.
		/// </summary>
		private void GetPlugins(IHttpRequest request)
		{
			StringBuilder sb = new StringBuilder();
			IComponent[] components = this.loader.GetComponentsByInterface(typeof(IAccountManagerComponentConfigProvider));
			sb.Append("[ ");
			foreach (IComponent comp in components)
			{
				try
				{
					if (comp.IsRunning)
					{
						sb.AppendFormat(
							System.Globalization.CultureInfo.InvariantCulture,
							"{{ \"Id\": \"{0}\" }},",
							comp.Id
						);
					}
				}
				catch
				{ }
			}
			// Drops the last character: the trailing comma after the final entry, or the space of
			// "[ " when nothing was appended, which gives "[]".
			sb.Remove(sb.Length - 1, 1);
			sb.Append("]");
			request.Response.SendStringResponse(sb.ToString(), ".txt");
		}
		#endregion IWebConfigContentProvider implementation.


		#region Private Helper Methods.
		/// <summary>
		/// While running, the start and main pages get empty arrays rather than null, and only the
		/// settings page gets an extension.
		/// </summary>
		private void InitExtensions()
		{
			// Initialize an empty start page extension
			this.startPageExts = new WebConfigExtension[0];

			// Initialize an empty main page extension
			this.mainPageExts = new WebConfigMainPageExtension[0];

			// Add settings
			this.settingsPageExts = new WebConfigExtension[]{new WebConfigExtension(ID, "Account Management", 2, this, false)};
		} // InitExtensions()


		private static string EscapeJson(string s)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s ?? string.Empty)
			{
				if (c == '"' || c == '\\')
				{
					sb.Append('\\').Append(c);
				}
				else if (c < ' ')
				{
					sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		} // EscapeJson()


		/// <summary>
		/// Goes through the loader, so it works only between DoStart and DoStop; the Memento uses
		/// it to report restore errors.
		/// </summary>
		public void Log(LogMessageType lmt, string fmtMsg, params object[] objects)
		{
			loader.Logger.Log(this, lmt, fmtMsg, objects);
		} // Log()
		#endregion Private Helper Methods.


		#region Interface IAccountManager
		/// <summary>
		/// Example: the default account list, a single admin with an empty password, is
		/// unrestricted; giving admin a password or adding any second account turns restriction on.
		/// </summary>
		public bool IsAccessRestricted
		{
			get
			{
				if (!IsRunning)
				{
					return false;
				}
				// More than one account restricts access regardless of passwords.
				if (settings.AccountDictionary.Count > 1)
				{
					return true;
				}
				JsonData admin = this.GetUser("admin");
				if (admin == null)
				{
					return false;
				}
				if (!admin.HasProperty("password"))
				{
					return false;
				}
				return !string.IsNullOrEmpty(admin["password"].ToString());
			}
		}

		/// <summary>
		/// Grants rights to everyone while stopped or unrestricted; otherwise only to the name
		/// admin, in any letter case, with a matching password.
		/// </summary>
		public bool HasAdminRights(string user, string password)
		{
			if (!IsRunning)
			{
				return true;
			}
			if (!IsAccessRestricted)
			{
				return true;
			}
			if (string.IsNullOrEmpty(user))
			{
				return false;
			}
			if (user.ToLower(System.Globalization.CultureInfo.InvariantCulture) != "admin")
			{
				return false;
			}

			return IsUserValid(user, password);
		}

		/// <summary>
		/// Names match case-insensitively through GetUser, but passwords are compared exactly,
		/// including case.
		/// </summary>
		public bool IsUserValid(string user, string password)
		{
			if (user == null)
			{
				return false;
			}

			JsonData jdUser = this.GetUser(user);
			if (jdUser == null)
			{
				return false;
			}
			if (jdUser.HasProperty("password"))
			{
			    return jdUser["password"].ToString() == password;
			}
			// An account without a password property accepts only a null or empty password.
			return string.IsNullOrEmpty(password);
		}

		/// <summary>
		/// Returns the user's entry for compId under "components" when that entry is an object; an
		/// unknown user, a missing entry or a non-object value gives a new empty object.
		/// </summary>
		public JsonData GetComponentData(string username, string compId)
		{
			JsonData user = this.GetUser(username);
			JsonData ret = new JsonData();
			ret.SetJsonType(JsonType.Object);

			// User not known
			if (user == null)
			{
				// Return empty component info set
				return ret;
			}

			// Known user
			if (user.HasProperty("components") && user["components"].IsObject)
			{
				JsonData components = user["components"];
				if (components.HasProperty(compId) && components[compId].IsObject)
				{
					return components[compId];
				}
			}
			return ret;
		}

		private JsonData GetUser(string user)
		{
			if (user == null)
			{
				return null;
			}
			// Lowercased the same way as the Memento's dictionary keys, so "Admin" finds the
			// account stored as "admin".
			string key = user.ToLower(System.Globalization.CultureInfo.InvariantCulture); 
			IDictionary<string, JsonData> actDict = this.settings.AccountDictionary;
			if (actDict.ContainsKey(key))
			{
				return actDict[key];
			}
			return null;
		}

		#endregion Interface IAccountManager
	}
}
