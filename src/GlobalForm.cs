using System.Threading;
using System.Windows.Forms;

namespace VelbeNo
{
	/// <summary>
	/// Hidden form that Program.Main shows and hides at once, so other threads can marshal onto the
	/// UI thread through it.
	/// </summary>
	public class GlobalForm : System.Windows.Forms.Form
	{
		public static void UI_HandleThreadException(object sender, ThreadExceptionEventArgs t)
		{
			MyLogger.writeOwnLine("UI thread exception: " + t.Exception);
			MessageBox.Show("Fehler: " + t.Exception.Message + "\n\nStack Trace:\n" + t.Exception.StackTrace,
				"UI Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
