// The JSON types are LitJson's; these lines join the names the code uses to it.
global using JsonData = LitJson.JsonData;
global using JsonMapper = LitJson.JsonMapper;
global using JsonType = LitJson.JsonType;

namespace ZALRIVO.CS.Utils.Data.Json
{
	public static class JsonDataExtensions
	{
		public static bool HasProperty(this LitJson.JsonData data, string name)
		{
			return data.ContainsKey(name);
		}

		public static void RemoveObjectItem(this LitJson.JsonData data, string name)
		{
			data.Remove(name);
		}
	}
}
