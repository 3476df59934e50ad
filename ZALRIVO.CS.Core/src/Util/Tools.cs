/*
 * Returns the member names of an enum type by reading its public static fields. Throws
 * ArgumentException for any type whose base type is not System.Enum.
 */
using System;
using System.Reflection;

namespace ZALRIVO.CS.Core.Util
{
	/// <summary>
	/// Summary description for Tools.
	/// </summary>
	public class Tools
	{
		public static string[] GetEnumNames(System.Type enumType)
		{
			if(enumType.BaseType == Type.GetType("System.Enum"))
			{
				FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
				string[] sFields = new String[fields.Length];
				for(int i = 0; i < fields.Length; i++)
				{
					sFields[i] = fields[i].Name;
				}
				return sFields;
			}
			throw new System.ArgumentException("enumType parameter is not an System.Enum");
		}
	}
}
