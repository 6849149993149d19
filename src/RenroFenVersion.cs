/*
 * Exposes the library version both as text and as a parsed Version.
 */
using System;
 
namespace RenroFen {
	public static class RenroFenVersion {
		public readonly static Version Version = new Version(VersionString);
		
		public const string VersionString = "1.0.8";
	}
}
