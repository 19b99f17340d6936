/*
 * Shared constants and helpers: the system kinds that TTaxClient maps to TAXTYPE values, and a
 * file delete that ignores a missing file and swallows any error raised while deleting.
 */
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic.CompilerServices;

namespace TTaxView23 {
    [StandardModule()]
	public sealed class modConstants {
		public const string sCurYear = "23";
		public enum SysType {
			Individual,
			Fiduciary,
			Partnership,
			Corporation,
			SCorporation
		}
		public static void CleanUpfile(string stempFile) {
			if (File.Exists(stempFile)) {
				try {
					File.Delete(stempFile);
				}
				catch (Exception e) {
					ProjectData.SetProjectError(e);
					ProjectData.ClearProjectError();
				}
			}
		}
	}
}
