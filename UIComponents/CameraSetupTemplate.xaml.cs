/*
 * Code-behind for the camera setup template; it blocks typed nickname text that contains an
 * illegal character.
 */
using GeneralServices;
using System.Media;
using System.Windows.Input;

namespace UIComponents
{
	/// <summary>
	/// Interaction logic for CameraSetupTemplate.xaml
	/// </summary>
	public partial class CameraSetupTemplate
	{
		public CameraSetupTemplate()
		{
			InitializeComponent();
		}

		private void StackOverrideTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			foreach (char illegalChar in SystemHelper.IllegalNicknameCharacters)
			{
				if (e.Text.Contains(illegalChar))
				{
					// Marking the event handled drops the whole composed text, and a single
					// illegal character is enough, so the loop returns at once.
					e.Handled = true;
					SystemSounds.Asterisk.Play();
					return;
				}
			}
		}
	}
}
