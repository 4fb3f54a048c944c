namespace UIComponents
{
	/// <summary>
	/// Interaction logic for PIDTuner.xaml
	/// </summary>
	public partial class PIDTuner
	{
		/// <summary>
		/// Only loads the XAML with its four range sliders; no logic lives here.
		/// </summary>
		public PIDTuner()
		{
			InitializeComponent();
		}
	}
}
