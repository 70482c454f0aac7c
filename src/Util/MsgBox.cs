using System.Windows.Forms;

namespace Galvira.Util {
	/// <summary>
	/// Defines convenient static methods for showing different kinds of message boxes.
	/// </summary>
	public static class MsgBox {

		public static int ShowInfo(string strInfo) {
			MessageBox.Show(strInfo);
			return 1;
		}

		public static bool ShowWarning(string strInfo) {
			MessageBox.Show(strInfo);
			return false;
		}

		public static int ShowError(string strInfo) {
			MessageBox.Show(strInfo);
			return 1;
		}

		public static bool ShowRetryCancel(string strInfo) {
			MessageBox.Show(strInfo);
			return false;
		}

		public static bool ShowQuestion(string strInfo) {
			MessageBox.Show(strInfo);
			return false;
		}

	}

}
