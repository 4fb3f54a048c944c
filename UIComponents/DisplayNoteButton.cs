/*
 * A WPF button that opens a modal note dialog for whatever object is bound to ObjectToNote,
 * passing on whether the notes are read-only. After the dialog closes, and only when IsNewNotes is
 * true, it clears the "new notes" flag on either the current test or a TargetSample.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GeneralServices;

namespace UIComponents
{
    public class DisplayNoteButton : Button, IDisposable
    {
        public static readonly DependencyProperty ObjectToNoteProperty =
            DependencyProperty.Register("ObjectToNote", typeof(object), typeof(DisplayNoteButton), new PropertyMetadata(null));

        public static readonly DependencyProperty IsNotesReadOnlyProperty =
            DependencyProperty.Register("IsNotesReadOnly", typeof(bool), typeof(DisplayNoteButton), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to false, so clicking only clears flags when something sets this.
        /// </summary>
        public static readonly DependencyProperty IsNewNotesProperty =
            DependencyProperty.Register("IsNewNotes", typeof(bool), typeof(DisplayNoteButton), new PropertyMetadata(false));
        static DisplayNoteButton()
        {
            // Makes the control look up a style keyed to its own type instead of reusing Button's
            // style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DisplayNoteButton), new FrameworkPropertyMetadata(typeof(DisplayNoteButton)));

        }



        public object ObjectToNote
        {
            get { return GetValue(ObjectToNoteProperty); }
            set { SetValue(ObjectToNoteProperty, value); }
        }
        public bool IsNotesReadOnly
        {
            get { return (bool)GetValue(IsNotesReadOnlyProperty); }
            set { SetValue(IsNotesReadOnlyProperty, value); }
        }

        public bool IsNewNotes
        {
            get { return (bool)GetValue(IsNewNotesProperty); }
            set { SetValue(IsNewNotesProperty, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            var anotedialog = new AddNoteDialog() { ObjectToNote = this.ObjectToNote, IsNotesReadOnly = this.IsNotesReadOnly };
            anotedialog.ObjectToNote = ObjectToNote;
           // ShowDialog blocks until the dialog closes, so the flags below are cleared only after
           // the user has viewed the notes.
           anotedialog.ShowDialog();
            if (IsNewNotes)
            {
                // For a Test, the flag is cleared on the current test from ProjectExecution rather
                // than on ObjectToNote, and only if that current test is not null.
                if (ObjectToNote is PortalWebServer.Api.Data.Entities.Test && CalsaLin.ProjectExecution.Instance.CurrentTest != null)
                    CalsaLin.ProjectExecution.Instance.CurrentTest.IsNewTestNotes = false;
                if (ObjectToNote is PortalWebServer.Api.Data.Entities.TargetSample ts)
                    ts.IsNewSampleNotes = false;
            }
        }

        public void Dispose()
        {
            GeneralServices.EventHelper.RemoveAllEventHandlers(this);
            GC.SuppressFinalize(this);
        }
    }
}
