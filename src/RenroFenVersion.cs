using System;
 
namespace RenroFen {
	public static class RenroFenVersion {
		/// <summary>
		/// Keep this in step with VersionString below.
		/// </summary>
		public readonly static Version Version = new Version("1.0.8");
		
		public const string VersionString = "1.0.8";
	}
}
