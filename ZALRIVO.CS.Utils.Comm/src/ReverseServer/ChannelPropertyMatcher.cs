using System;
using System.Text;
using System.Collections.Specialized;
using System.Diagnostics;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer
{
	/// <summary>
	/// Helper class to match received replys, originating from
	/// an IChannelManager, with a list of properties.
	/// </summary>
	[DebuggerNonUserCode]
	public class ChannelPropertyMatcher : IChannelMatcher
	{
		private readonly NameValueCollection properties;

		/// <summary>
		/// Construct instance of ChannelPropertyMatcher.
		/// All properties with these keys and values must match.
		/// </summary>
		/// <param name="properties">Properties to match. Cannot be null.</param>
		[DebuggerStepThrough]
		public ChannelPropertyMatcher(NameValueCollection properties)
		{
			if (properties == null)
			{
				throw new ArgumentNullException("properties");
			}

			this.properties = properties;
		}

		/// <summary>
		/// Construct instance of ChannelPropertyMatcher.
		/// All properties with these keys and values must match.
		/// </summary>
		/// <param name="properties">
		/// Properties to match, first level for key value pair (0=>key,1=>value).
		/// Cannot be null.
		/// </param>
		[DebuggerStepThrough]
		public ChannelPropertyMatcher(string[,] properties)
		{
			if (properties == null)
			{
				throw new ArgumentNullException("properties");
			}

			if (properties.GetLength(1) != 2)
			{
				throw new ArgumentException("Invalid array dimmension", "properties");
			}

			this.properties = new System.Collections.Specialized.NameValueCollection();

			for (int i = 0; i < properties.GetLength(0); i++)
			{
				this.properties[properties[i, 0]] = properties[i, 1];
			}
		}

		/// <summary>
		/// Returns true if all supplied properties are found at supplied channel object.
		/// </summary>
		/// <param name="channel">Channel to compare properties with. Cannot be null.</param>
		/// <returns>True if all supplied properties are found at supplied channel object, false otherwise.</returns>
		[DebuggerStepThrough]
		public bool IsMatch(IChannel channel)
		{
			NameValueCollection channelProperties = channel.Properties;

			foreach (string k in this.properties)
			{
				if (channelProperties[k] != this.properties[k]) return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true if obj is an instance of ChannelPropertyMatcher.
		/// </summary>
		/// <param name="obj">Object to check for type. If null, false is return.</param>
		/// <returns>True if obj is an instance of ChannelPropertyMatcher.</returns>
		[DebuggerStepThrough]
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (this.GetType() != obj.GetType())
			{
				return false;
			}

			ChannelPropertyMatcher otherObject = (ChannelPropertyMatcher) obj;

			foreach (string k in properties)
			{
				if (properties[k] != otherObject.properties[k])
				{
					return false;
				}
			}

			if (properties.Count != otherObject.properties.Count)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Fancy string representation of object instance.
		/// </summary>
		/// <returns>Fancy string representation of object instance.</returns>
		public override string ToString()
		{
			StringBuilder output = new StringBuilder();
			output.Append("[Props:");
			bool first = true;
			foreach (string k in properties)
			{
				if (!first)
				{
					output.Append(", ");
				}
				else
				{
					first = false;
				}

				output.Append(k);
				output.Append("=");
				output.Append(properties[k]);
			}
			output.Append("]");

			return output.ToString();
		}
	}
}
