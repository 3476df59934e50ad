/*
 * Maps names to types derived from C and builds a new instance on every lookup with Activator.
 */
using System;
using System.Collections.Generic;

namespace ZALRIVO.CS.WebFTPServer.Helpers
{
	/// <summary>
	/// A simple generic class factory for plugable classes 
	/// </summary>
	/// <typeparam name="C">Base Class</typeparam>
	public class ClassFactory<C>
	{
		#region Instance Variables

		protected Dictionary<String, Type> m_Classes = new Dictionary<String, Type>();

		#endregion

		#region Methods

		public C GetInstance(String iClassName)
		{
			// An unknown name yields default(C), null for a class type, instead of throwing; the
			// type needs a public parameterless constructor.
			C cmd = default(C);
			Type t;
			if (m_Classes.TryGetValue(iClassName, out t))
			{
				cmd = (C)Activator.CreateInstance(t);
			}
			return cmd;
		}

		public C GetInstance(String iClassName, Object[] iParameters)
		{
			C cmd = default(C);
			Type t;
			if (m_Classes.TryGetValue(iClassName, out t))
			{
				cmd = (C)Activator.CreateInstance(t, iParameters);
			}
			return cmd;
		}

		public bool ClassSupported(String iClassName)
		{
			return m_Classes.ContainsKey(iClassName);
		}

		public void AddClass(String iClassName, Type iClassType)
		{
      // IsSubclassOf rejects C itself and interface implementations; a repeated name makes
      // Dictionary.Add throw.
      if (!iClassType.IsSubclassOf(typeof(C)))
      {
        throw new Exception("class not supported");
      }
      m_Classes.Add(iClassName, iClassType);
		}

		#endregion

	}
}
