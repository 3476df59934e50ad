/*
 * Holds the account settings as a parsed JSON tree plus a dictionary from lowercased account name
 * to account object, and moves them to and from the XML configuration. The constructor first
 * installs the default list, one admin with an empty password, and then asks the configuration to
 * restore saved settings, which calls RestoreFormXmlDoc. Every replacement goes through the
 * private SetSettingsFromJson, which validates the whole structure before swapping in tree and
 * dictionary together. The public overload also persists the result through the configuration,
 * which calls WriteToXmlDoc.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using ZALRIVO.CS.Utils.Data.Json;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.Core.Interfaces.Logger;
using ZALRIVO.CS.Core.Interfaces.Configuration;

namespace ZALRIVO.CS.Core.AccountManager
{
	/// <summary>
	/// Snapshot of a Account Manager.
	/// </summary>
	public class Memento : IMemento
	{
		// JSON Object
		// {
		//		"accounts":
		//		[
		//			{
		//				"name": "user",
		//				"password": "<password>"
		//				"components":
		//				{
		//					"ZALRIVO.CS.WebFTPServer":
		//					{
		//						"userSettings" :
		//						{
		//						}
		//					}
		//				}
		//			},
		//			{
		//				"name": "admin",
		//				"password": "<password>"
		//			}
		//		]
		// }
		private const string DEFAULT_SETTINGS = "{ \"accounts\": [ {\"name\": \"admin\", \"password\": \"\" } ]}";
		private readonly ILoader loader;
		private readonly AccountManagerComponent comp;
		private JsonData settings;
		/// <summary>
		/// Keys are account names lowercased invariantly; values are the account objects taken from
		/// settings.
		/// </summary>
		private IDictionary<string, JsonData> accountDictionary;


		public Memento(ILoader loader, AccountManagerComponent comp)
		{
			this.loader = loader;
			this.comp   = comp;
			// The default is applied with store false, so constructing writes nothing to the
			// configuration; any saved settings then replace it, and if restoring fails the
			// default stays.
			this.SetSettingsFromJson(DEFAULT_SETTINGS, false);
			loader.Configuration.GetSettings(this.comp, this);
		}


		public IDictionary<string, JsonData> AccountDictionary
		{
			get
			{
				return this.accountDictionary;
			}
		}


		#region IMemento
		/// <summary>
		/// Saves the concrete settings in the given document.
		/// </summary>
		public void WriteToXmlDoc(XmlDocument doc)
		{
			// Writes the whole JSON tree as one CDATA section under an accountmanager_settings
			// root, which RestoreFormXmlDoc reads back.
			XmlElement root = doc.CreateElement("accountmanager_settings");
			doc.AppendChild(root);

			XmlNode settingsJson = doc.CreateCDataSection(JsonMapper.ToJson(this.settings));
			root.AppendChild(settingsJson);
		}


		/// <summary>
		/// Reads concrete saved settings from the given document.
		/// </summary>
		public void RestoreFormXmlDoc(XmlDocument doc)
		{
			// A document without the expected root, such as the empty one the configuration passes
			// when nothing is saved, leaves the current settings unchanged.
			if (doc.DocumentElement == null || doc.DocumentElement.Name != "accountmanager_settings")
			{
				return;
			}

			try
			{
				if (doc.ChildNodes.Count == 1)
				{
					// The root element's InnerText is the CDATA text written by WriteToXmlDoc;
					// restored data is not stored again.
					this.SetSettingsFromJson(doc.ChildNodes[0].InnerText, false);
				}
			}
			catch (Exception e)
			{
				// Bad saved data is logged, and the previous settings, normally the default, stay
				// in effect.
				comp.Log(LogMessageType.Error, "Error reading accounts settings: {0} Using default.", e.Message);
			}
		}
		#endregion IMemento

		/// <summary>
		/// Entry point for the web API: validates, replaces and persists.
		/// </summary>
		public void SetSettingsFromJson(string settingsJson)
		{
			this.SetSettingsFromJson(settingsJson, true);
		}

		private void SetSettingsFromJson(string settingsJson, bool store)
		{
			// Parse the json structure into substructures. Be restrictive in allowed patterns
			JsonData settings = JsonMapper.ToObject(settingsJson);
			if (!settings.IsObject)
			{
				throw new FormatException("Account data has to be an object.");
			}
			IDictionary<string, JsonData> accountDict = new Dictionary<string, JsonData>();
			// A top-level object without "accounts" is accepted and gives an empty account list.
			if (settings.HasProperty("accounts"))
			{
				JsonData accounts = settings["accounts"];
				if (!accounts.IsArray)
				{
					throw new FormatException("Accounts property has to be an array.");
				}
				for (int i = 0; i < accounts.Count; i++)
				{
					JsonData account = accounts[i];
					// Name and Pwd must exist
					if (!account.HasProperty("name") || !account.HasProperty("password"))
					{
						throw new FormatException("Name or password property missing from account settings.");
					}
					// Name and Pwd must have the correct structure
					string name     = account["name"].IsString     ? (string) account["name"]     : null;
					// Names must be non-empty strings; passwords must be strings but may be empty.
					if (string.IsNullOrEmpty(name))
					{
						throw new FormatException("Name has to be a string.");
					}
					string password = account["password"].IsString ? (string) account["password"] : null;
					if (password == null)
					{
						throw new FormatException("Password has to be a string.");
					}

					// Rename the webftpserver component name, if on config file => for 3.2 compatibility
					if (account.HasProperty("components"))
					{
						JsonData components = account["components"];
						if (!components.IsObject)
						{
							throw new FormatException("Components property has to be an object.");
						}

						// Moves each listed component entry from its older id to the current one
						// when the entry is an object, so per-user component data is found under
						// the current id.
						var pairList = new List<KeyValuePair<string, string>>();
						pairList.Add(
							new KeyValuePair<string, string>(
								"ElveRo.SCS.WebFTPServer",
								"ZALRIVO.CS.WebFTPServer")
							);
						pairList.Add(
							new KeyValuePair<string, string>(
								"ElveRo.SCS.WebConnect",
								"ZALRIVO.CS.WebConnect")
							);
						foreach (KeyValuePair<string, string> pair in pairList)
						{
							if (components.HasProperty(pair.Key) && components[pair.Key].IsObject)
							{
								JsonData tmpData = components[pair.Key];
								components.RemoveObjectItem(pair.Key);
								components[pair.Value] = tmpData;
							}
						}
					}

					// Uniqueness ignores case: "Admin" and "admin" in the same list reject the
					// whole input.
					string key = name.ToLowerInvariant();
					if (accountDict.ContainsKey(key))
					{
						throw new FormatException("User names have to be unique.");
					}
					accountDict[key] = account;
				}
			}
			// Reached only after every account has passed, so a failure anywhere leaves both
			// fields as they were.
			this.accountDictionary = accountDict;
			this.settings = settings;
			if (store)
			{
				// Persisting happens after the swap, so if the configuration throws, the new
				// settings are already in effect in memory.
				this.loader.Configuration.SetSettings(comp, this);
			}
		}

		/// <summary>
		/// Serializes the current tree, including any component ids renamed during parsing.
		/// </summary>
		public string GetJsonSettings()
		{
			return JsonMapper.ToJson(settings);
		}
	}
}
