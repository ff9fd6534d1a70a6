using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EmailSentry
{
	/// <summary>
	/// Colours a progress bar by state: 1 normal (green), 2 failure (red), 3 paused (yellow).
	/// Windows takes the state as PBM_SETSTATE; Mono has no user32 and paints the bar with its ForeColor.
	/// </summary>
	public static class ModifyProgressBarColor
	{
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = false)]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr w, IntPtr l);

		public static void SetState(this ProgressBar pBar, int state)
		{
			pBar.ForeColor = state == 2 ? Color.Red : state == 3 ? Color.Yellow : Color.Green;
			if (Type.GetType("Mono.Runtime") == null) {
				SendMessage(pBar.Handle, 0x410, (IntPtr)state, IntPtr.Zero);
			}
		}
	}
}
