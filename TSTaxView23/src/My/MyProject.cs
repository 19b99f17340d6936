using Microsoft.VisualBasic.ApplicationServices;

namespace TSTaxView23.My
{
	/// <summary>
	/// The part of a Visual Basic project's My namespace that this part reads: My.MyProject.Application.
	/// </summary>
	internal static class MyProject
	{
		private static readonly ApplicationBase m_Application = new ApplicationBase();

		internal static ApplicationBase Application
		{
			get
			{
				return m_Application;
			}
		}
	}
}
