/*
 * Provides camera settings input: a connected flag, fixed lists of unit and gain choices for
 * selection boxes, and two keyboard handlers. Pressing Enter moves focus back to the previous
 * element. Typed text that contains any illegal nickname character is blocked, with a sound.
 */
using CalsaLin;
using GeneralServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Autobench
{
    /// <summary>
    /// Interaction logic for CameraSettingsBox.xaml
    /// </summary>
    public partial class CameraSettingsBox : UserControl
    {
        #region variables

        public static readonly DependencyProperty CameraConnectedProperty = DependencyProperty.Register("CameraConnected", typeof(bool), typeof(CameraSettingsBox), new PropertyMetadata(true));

        public bool CameraConnected
        {
            get { return (bool)GetValue(CameraConnectedProperty); }

            set { SetValue(CameraConnectedProperty, value); }
        }

        /// <summary>
        /// The choices of the unit boxes, each value once with its description, and the gain states.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<AcqInterval, string>> IntervalUnits { get; } =
            [new(AcqInterval.Milliseconds, "ms"), new(AcqInterval.Seconds, "s"), new(AcqInterval.Minutes, "min")];

        /// <summary>
        /// Offers seconds and minutes only, unlike IntervalUnits, which also includes milliseconds.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<AcqTimerInterval, string>> TimerUnits { get; } =
            [new(AcqTimerInterval.Seconds, "s"), new(AcqTimerInterval.Minutes, "min")];

        /// <summary>
        /// Lists every GainState value in declaration order, computed once when the type is first
        /// used.
        /// </summary>
        public static GainState[] GainStates { get; } = Enum.GetValues<GainState>();

        #endregion variables

        #region Constructor/Destructor

        public CameraSettingsBox()
        {
            InitializeComponent();
        }

        #endregion Constructor/Destructor

        #region UI Controls

        /// <summary>
        /// Moving focus away from the focused element makes Enter end an edit much as leaving the
        /// box with the keyboard would.
        /// </summary>
        private void EnterKeyDownHandler(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.Key == Key.Enter))
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Previous);
                this.MoveFocus(tRequest);
            }
        }

        /// <summary>
        /// Checks each illegal character in turn and stops at the first one found, so one input
        /// plays the sound only once. Setting Handled keeps the whole composed text out of the box,
        /// including any legal characters in it.
        /// </summary>
        private void StackOverrideTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in SystemHelper.IllegalNicknameCharacters)
            {
                if (e.Text.Contains(c))
                {
                    e.Handled = true;
                    base.OnPreviewTextInput(e);
                    System.Media.SystemSounds.Asterisk.Play();

                    break;
                }
            }
        }

        #endregion UI Controls
    }
}
