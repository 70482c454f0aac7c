/*
 * Shows modal message boxes with an OK button; ShowWarning uses the same Error caption and icon as
 * ShowError, and ShowInfo uses an information icon.
 */
using System.Windows.Forms;

namespace Galvira
{
    class MsgBox
    {
		public static void ShowWarning(string s)
		{
            MessageBox.Show(s, "Error",MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

        public static void ShowError(string s)
        {
            MessageBox.Show(s, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowInfo(string s)
        {
            MessageBox.Show(s, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
