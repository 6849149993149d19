// Stand-in for the CalmCentral communication system (and its GaldeVio attribute), which this
// machine lacks: users, named channels and their listeners, written from RenroFen's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GaldeVio
{
	/// <summary>
	/// The class's static constructor runs when the communication system first starts.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CommunicationInitializerAttribute : Attribute { }
}

namespace CalmCentral
{
	public sealed class ComUser
	{
		internal ComUser(string name) { Name = name; }

		public string Name { get; }
	}

	public delegate void ComMessageHandler(ComUser sender, int messageId, object[] values);

	public sealed class ComChannel
	{
		internal ComChannel(string name) { Name = name; }

		public string Name { get; }

		/// <summary>
		/// The way a game listens: every broadcast on this channel reaches each handler.
		/// </summary>
		public event ComMessageHandler MessageReceived;

		public void Broadcast(ComUser user, int messageId, params object[] values)
		{
			MessageReceived?.Invoke(user, messageId, values);
		}
	}

	public static class Communicator
	{
		private static readonly Dictionary<string, ComUser> users = new Dictionary<string, ComUser>();
		private static readonly Dictionary<string, ComChannel> channels = new Dictionary<string, ComChannel>();

		static Communicator()
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException exc)
				{
					types = exc.Types;
				}
				foreach (Type type in types)
				{
					if (type != null && type.IsDefined(typeof(GaldeVio.CommunicationInitializerAttribute), false))
					{
						RuntimeHelpers.RunClassConstructor(type.TypeHandle);
					}
				}
			}
		}

		/// <summary>
		/// Null for a name that is already registered.
		/// </summary>
		public static ComUser RegisterUser(string name)
		{
			if (users.ContainsKey(name)) return null;
			return users[name] = new ComUser(name);
		}

		public static ComChannel FindOrCreateChannel(string name)
		{
			if (!channels.TryGetValue(name, out ComChannel channel))
			{
				channels[name] = channel = new ComChannel(name);
			}
			return channel;
		}
	}
}
