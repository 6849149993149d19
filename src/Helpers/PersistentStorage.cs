using UnityEngine;

namespace RenroFen.Helpers
{
	/// <summary>
	/// Class for storing and retrieving values persistently from device.
	/// Every key is automatically prefixed with the storage namespace.
	/// </summary>
	internal class PersistentStorage 
	{
		// VALUES USED FOR NAMESPACE
		static string STORAGE_NAMESPACE = "com.galdevel.RenroFen";

		/// <summary>
		/// For example, the key "autoConnectList" becomes the namespace, a dot, then
		/// "autoConnectList".
		/// </summary>
		private static string ConstructKey(string key)
		{
			return string.Format("{0}.{1}", STORAGE_NAMESPACE, key);
		}

		/// <summary>
		/// Retrieve a stored value from persistent storage
		/// </summary>
		/// <param name="key">The name of the key to retrieve (without the namespace prefix)</param>
		/// <returns>The retrieved value, otherwise an empty string if the key was not found</returns>
		public static string GetStoredValue(string key)
		{
			// A missing key gives an empty string, never null, so callers can test the result with
			// IsNullOrEmpty.
			string result = "";
			
			string theKey = ConstructKey(key);
			// determine if we have a saved value
			if(PlayerPrefs.HasKey(theKey))
			{
				result = PlayerPrefs.GetString(theKey);
			}
			
			return result;
		}

		/// <summary>
		/// Insert a value into persistent storage
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		public static void StoreValue(string key, string value)
		{
			PlayerPrefs.SetString(ConstructKey(key), value);
		}		
	}
}
