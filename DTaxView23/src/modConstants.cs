/*
 * Shared year and return-system constants; together they choose which files the loader reads.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace DTaxView23
{
	[StandardModule()]
	public sealed class modConstants
	{
		
		public const string sCurYear = "23";
		public enum SysType
		{
			Individual,
			Fiduciary,
			Partnership,
			Corporation,
			SCorporation
		}
	}
}
