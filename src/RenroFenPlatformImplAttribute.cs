/*
 * Marks a RenroFenBase subclass with the runtime platforms it serves, and BLE's reflection scan
 * picks the first marked type whose SupportsPlatform accepts Application.platform. The one-, two-
 * and three-platform constructors wrap their arguments into the same array that the params form
 * stores.
 */
using System;
using UnityEngine;

namespace RenroFen {
	
	[AttributeUsage(AttributeTargets.Class)]
	internal sealed class RenroFenPlatformImplAttribute : Attribute {
		private readonly RuntimePlatform[] platforms;
		
		public RuntimePlatform[] Platforms {
			get { return platforms; }
		}
		
		public RenroFenPlatformImplAttribute(RuntimePlatform platform) : this(new RuntimePlatform[]{platform}) {}
		
		public RenroFenPlatformImplAttribute(RuntimePlatform platform1, RuntimePlatform platform2) : this(new RuntimePlatform[]{platform1, platform2}) {}
		
		public RenroFenPlatformImplAttribute(RuntimePlatform platform1, RuntimePlatform platform2, RuntimePlatform platform3) : this(new RuntimePlatform[]{platform1, platform2, platform3}) {}
		
		public RenroFenPlatformImplAttribute(params RuntimePlatform[] platforms) {
			this.platforms = platforms;
		}
		
		/// <summary>
		/// Performs a linear scan, and an empty list supports no platform.
		/// </summary>
		public bool SupportsPlatform(RuntimePlatform platform) {
			for (int i = 0; i < platforms.Length; i++) {
				if (platforms[i] == platform) {
					return true;
				}
			}
			return false;
		}
	}
}
