// The JSON types are LitJson's; these lines join the names the code uses to it (as Core's Util/Json.cs).
global using JsonData = LitJson.JsonData;
global using IJsonWrapper = LitJson.IJsonWrapper;
