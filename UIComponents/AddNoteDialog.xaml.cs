/*
 * Dialog window that shows the note history of an arbitrary object (ObjectToNote) and lets the
 * user add a note and link it to reference objects, connected devices and current samples. Loaded
 * removes the system menu, raises the storage layer's IsNotesBeingEdited flag, loads the history
 * and builds the title by reflection. Either new-note button appends an editable note and selects
 * it. Each change of SelectedNote runs SelectedNote_PropertyChanged, which rebuilds the three link
 * lists through GenerateReferenceNoteLookups. SaveNote_Click sends every ticked lookup to the
 * storage layer, locks the note and clears the selection and lists, while CloseNote_Click lowers
 * the flag again.
 */
using PortalWebServer.Api.Data.Entities;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace UIComponents;

/// <summary>
/// Interaction logic for AddNoteDialog.xaml
/// </summary>
public partial class AddNoteDialog : Window
{
    #region Window Stuff
    /// <summary>
    /// Win32 imports used only in DialogWindow_Loaded to read the window style bits and write them
    /// back.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    /// <summary>
    /// GWL_STYLE (-16) is the index of the window style value, and WS_SYSMENU is the style bit for
    /// the title-bar system menu and its close button.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x80000;

    /// <summary>
    /// Set to true by both new-note handlers and back to false by SaveNote_Click.
    /// </summary>
    public static readonly DependencyProperty WaitingForSaveProperty = DependencyProperty.Register(
        nameof(WaitingForSave),
        typeof(bool),
        typeof(AddNoteDialog),
        new PropertyMetadata(false));
    public static readonly DependencyProperty IsValidTextProperty = DependencyProperty.Register(
        nameof(IsValidText),
        typeof(bool),
        typeof(AddNoteDialog),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsNotesReadOnlyProperty = DependencyProperty.Register(
    nameof(IsNotesReadOnly),
    typeof(bool),
    typeof(AddNoteDialog),
    new PropertyMetadata(false));


    /// <summary>
    /// DialogWindow_Loaded replaces this with a fresh collection, and each new note is appended to
    /// it.
    /// </summary>
    public static readonly DependencyProperty NoteHistoryProperty = DependencyProperty.Register(
        nameof(NoteHistory),
        typeof(ObservableCollection<INoteLookup>),
        typeof(AddNoteDialog),
        new PropertyMetadata(new ObservableCollection<INoteLookup>()));

    /// <summary>
    /// Candidate link targets for the selected note. They are rebuilt on every non-null selection
    /// and emptied after saving.
    /// </summary>
    public static readonly DependencyProperty ReferenceNotesProperty = DependencyProperty.Register(
    nameof(ReferenceNotes),
    typeof(ObservableCollection<INoteLookup>),
    typeof(AddNoteDialog),
    new PropertyMetadata(new ObservableCollection<INoteLookup>()));

    public static readonly DependencyProperty DeviceNotesProperty = DependencyProperty.Register(
    nameof(DeviceNotes),
    typeof(ObservableCollection<INoteLookup>),
    typeof(AddNoteDialog),
    new PropertyMetadata(new ObservableCollection<INoteLookup>()));

    public static readonly DependencyProperty SampleNotesProperty = DependencyProperty.Register(
    nameof(SampleNotes),
    typeof(ObservableCollection<INoteLookup>),
    typeof(AddNoteDialog),
    new PropertyMetadata(new ObservableCollection<INoteLookup>()));

    /// <summary>
    /// Assigning a non-null value runs SelectedNote_PropertyChanged, which rebuilds ReferenceNotes,
    /// DeviceNotes and SampleNotes.
    /// </summary>
    public static readonly DependencyProperty SelectedNoteProperty = DependencyProperty.Register(
        nameof(SelectedNote),
        typeof(INoteLookup),
        typeof(AddNoteDialog),
        new PropertyMetadata(null, SelectedNote_PropertyChanged));

    /// <summary>
    /// The entity whose notes are shown. It must be non-null before the window loads, because
    /// Loaded calls GetType on it.
    /// </summary>
    public static readonly DependencyProperty ObjectToNoteProperty = DependencyProperty.Register(
    nameof(ObjectToNote),
    typeof(object),
    typeof(AddNoteDialog),
    new PropertyMetadata(null));

    /// <summary>
    /// Built once in DialogWindow_Loaded from the object's type name, nickname or name, and id.
    /// </summary>
    public static readonly DependencyProperty ObjectToNoteTitleProperty = DependencyProperty.Register(
    nameof(ObjectToNoteTitle),
    typeof(string),
    typeof(AddNoteDialog),
    new PropertyMetadata(null));


    public bool WaitingForSave
    {
        get => (bool)GetValue(WaitingForSaveProperty);
        set => SetValue(WaitingForSaveProperty, value);
    }
    public bool IsValidText
    {
        get => (bool)GetValue(IsValidTextProperty);
        set => SetValue(IsValidTextProperty, value);
    }

    public bool IsNotesReadOnly
    {
        get => (bool)GetValue(IsNotesReadOnlyProperty);
        set => SetValue(IsNotesReadOnlyProperty, value);
    }

    public ObservableCollection<INoteLookup> NoteHistory
    {
        get => (ObservableCollection<INoteLookup>)GetValue(NoteHistoryProperty);
        set => SetValue(NoteHistoryProperty, value);
    }

    public ObservableCollection<INoteLookup> ReferenceNotes
    {
        get => (ObservableCollection<INoteLookup>)GetValue(ReferenceNotesProperty);
        set => SetValue(ReferenceNotesProperty, value);
    }

    public ObservableCollection<INoteLookup> DeviceNotes
    {
        get => (ObservableCollection<INoteLookup>)GetValue(DeviceNotesProperty);
        set => SetValue(DeviceNotesProperty, value);
    }

    public ObservableCollection<INoteLookup> SampleNotes
    {
        get => (ObservableCollection<INoteLookup>)GetValue(SampleNotesProperty);
        set => SetValue(SampleNotesProperty, value);
    }
    public INoteLookup SelectedNote
    {
        get => (INoteLookup)GetValue(SelectedNoteProperty);
        set => SetValue(SelectedNoteProperty, value);
    }


    public object ObjectToNote
    {
        get => GetValue(ObjectToNoteProperty);
        set => SetValue(ObjectToNoteProperty, value);
    }

    public string ObjectToNoteTitle
    {
        get => (string)GetValue(ObjectToNoteTitleProperty);
        set => SetValue(ObjectToNoteTitleProperty, value);
    }
    #endregion
    public AddNoteDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Makes every lookup in the three link lists read-only. NoteHistory entries are left as they
    /// are.
    /// </summary>
    public void DisableAllReferences()
    {
        foreach (var item in ReferenceNotes)
        {
            item.IsEditable = false; ;
        }
        foreach (var item in DeviceNotes)
        {
            item.IsEditable = false; ;
        }
        foreach (var item in SampleNotes)
        {
            item.IsEditable = false; ;
        }
    }

    #region Window
    private void DialogWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Clears the WS_SYSMENU bit, which removes the system menu and the title-bar close button.
        // CloseNote_Click is then the handler that resets IsNotesBeingEdited.
        SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        // Stays true for as long as the dialog is open, until CloseNote_Click sets it back to
        // false.
        CalsaLin.StorageAbstractionLayer.IsNotesBeingEdited = true;
        var noteHistory = CalsaLin.StorageAbstractionLayer.GetNotesForObject(ObjectToNote);
        // A null result from the storage layer becomes an empty history rather than a null
        // collection.
        if (noteHistory != null)
        {
            var notes = new ObservableCollection<INoteLookup>();
            foreach (var item in noteHistory)
                notes.Add(item);
            NoteHistory = notes;
        }
        else
            NoteHistory = new ObservableCollection<INoteLookup>();
        // Nickname takes priority over Name, and the id property is looked up as the type name
        // plus "Id". Example: a Device with Nickname "Rig" and DeviceId 5 gives the title "Notes
        // for Device - Rig : (5)"; with no nickname, name or id it is just "Notes for Device".
        var nickname = "";
        var nicknameValue = ObjectToNote.GetType().GetProperty("Nickname")?.GetValue(ObjectToNote)?.ToString();
        var nameValue = ObjectToNote.GetType().GetProperty("Name")?.GetValue(ObjectToNote)?.ToString();
        if (!string.IsNullOrEmpty(nicknameValue))
        {
            nickname = " - " + nicknameValue;
        }
        else if (!string.IsNullOrEmpty(nameValue))
        {
            nickname = " - " + nameValue;
        }

        var idValue = ObjectToNote.GetType().GetProperty(ObjectToNote.GetType().Name + "Id")?.GetValue(ObjectToNote)?.ToString();

        if (!string.IsNullOrEmpty(idValue))
            nickname += " : (" + idValue + ")";
        ReferenceNotes = [];
        ObjectToNoteTitle = "Notes for " + ObjectToNote.GetType().Name + nickname;
    }

    /// <summary>
    /// Asks the storage layer for a new note lookup on ObjectToNote, passing null as the second
    /// argument where NewRefNote_Click passes the selected note. If the result is null, the failure
    /// is logged and nothing in the dialog changes.
    /// </summary>
    private async void NewNote_Click(object sender, RoutedEventArgs e)
    {
        var newNote = await CalsaLin.StorageAbstractionLayer.CreateNewNoteLookup(ObjectToNote, null);
        if (newNote != null)
        {
            if (CalsaLin.ProjectExecution.Instance.CurrentEmployee != null)
            {
                newNote.Note.EmployeeId = CalsaLin.ProjectExecution.Instance.CurrentEmployee.EmployeeId;
                newNote.Note.Employee = CalsaLin.ProjectExecution.Instance.CurrentEmployee;
            }
            // IsEditable must be set before SelectedNote is assigned, because the change callback
            // reads it to decide whether the link lists can be edited.
            newNote.IsEditable = true;
            NoteHistory.Add(newNote);
            SelectedNote = newNote;
            WaitingForSave = true;
        }
        else
        {
            GeneralServices.ErrorLogger.Error($"Failed to create new note for {ObjectToNote}", category: "DATABASE");
        }
    }

    /// <summary>
    /// Works like NewNote_Click, but bases the new note on the currently selected one: it copies
    /// that note's text and records its NoteId as EditedNoteId.
    /// </summary>
    private async void NewRefNote_Click(object sender, RoutedEventArgs e)
    {
        var newNote = await CalsaLin.StorageAbstractionLayer.CreateNewNoteLookup(ObjectToNote, SelectedNote?.Note);
        if (newNote != null)
        {
            if (CalsaLin.ProjectExecution.Instance.CurrentEmployee != null)
            {
                newNote.Note.EmployeeId = CalsaLin.ProjectExecution.Instance.CurrentEmployee.EmployeeId;
                newNote.Note.Employee = CalsaLin.ProjectExecution.Instance.CurrentEmployee;
            }

            // If no note is selected, the result is a blank note, just as with NewNote_Click.
            if (SelectedNote != null)
            {
                newNote.Note.Text = SelectedNote.Note.Text;
                newNote.Note.EditedNoteId = SelectedNote.Note.NoteId;
            }
            newNote.IsEditable = true;
            NoteHistory.Add(newNote);
            SelectedNote = newNote;
            WaitingForSave = true;
        }
        else
        {
            GeneralServices.ErrorLogger.Error($"Failed to create new note for {ObjectToNote}", category: "DATABASE");
        }
    }

    /// <summary>
    /// Fills the three link lists for SelectedNote, giving every entry the requested IsEditable
    /// value. Any entry that matches the selected lookup itself is ticked and locked. Because this
    /// method is async void, control returns to the caller at the first awaited device lookup, and
    /// the device and sample lists finish filling after that.
    /// </summary>
    private async void GenerateReferenceNoteLookups(bool isEditable)
    {
        var notes = new ObservableCollection<INoteLookup>();

        foreach (var item in CalsaLin.ProjectExecution.Instance.CreateReferenceNoteList(SelectedNote.Note, null, null))
            notes.Add(item);

        ReferenceNotes = notes;
        foreach (var refNote in ReferenceNotes)
        {
            refNote.IsEditable = isEditable;
            // An entry matches when both its LookupObjectId and its runtime type name equal those
            // of the selected lookup. For example, a selected lookup with id 7 ticks and locks
            // only the same-typed entry with id 7.
            if (SelectedNote.LookupObjectId == refNote.LookupObjectId && SelectedNote.GetType().Name == refNote.GetType().Name)
            {
                refNote.IsSelected = true;
                refNote.IsEditable = false;
            }
        }

        // Each connected device is resolved to its database record and wrapped in a DeviceNote
        // that points at the selected note.
        var devices = CalsaLin.HardwareAbstraction.Instance.AllConnectedDevices();
        DeviceNotes = [];
        foreach (var device in devices)
        {
            var dbDevice = await CalsaLin.DatabaseContainer.GetDeviceFromIDevice(device);
            // A record with a non-positive id is logged as a warning but is still listed. Only a
            // null record, or a selected note without a Note, skips the device.
            if (dbDevice == null || dbDevice.DeviceId <= 0)
            {
                GeneralServices.ErrorLogger.Warning($"Device {device?.Name} (Id {device?.DeviceId}) not found in database, for generating DeviceNote reference", category: "DATABASE");
            }
            if (dbDevice == null || SelectedNote?.Note == null) continue;
            var deviceNote = new DeviceNote()
            {
                Device = dbDevice,
                DeviceId = dbDevice.DeviceId,
                NoteId = SelectedNote.Note.NoteId,
                Note = SelectedNote.Note,
                IsEditable = isEditable
            };
            if (SelectedNote.LookupObjectId == deviceNote.DeviceId && SelectedNote.GetType().Name == "DeviceNote")
            {
                deviceNote.IsSelected = true;
                deviceNote.IsEditable = false;
            }
            DeviceNotes.Add(deviceNote);
        }

        // Without a note, the method stops here, before SampleNotes is reset or any duplicate
        // check runs.
        if (SelectedNote?.Note == null) return;
        SampleNotes = [];
        

        // SampleNotes combines the target samples of the current test with the prepared samples of
        // the current run. Either source may be absent, and the other is still added.
        if (CalsaLin.ProjectExecution.Instance.CurrentTest?.TestSample != null)
        {
            foreach (var targetSample in CalsaLin.ProjectExecution.Instance.CurrentTest.TestSample) 
            {
                var targetSampleNote = new TargetSampleNote()
                {
                    TargetSample = targetSample.TargetSample,
                    TargetSampleId = targetSample.TargetSampleId,
                    NoteId = SelectedNote.Note.NoteId,
                    Note = SelectedNote.Note,
                    IsEditable = isEditable
                };
                if (SelectedNote.LookupObjectId == targetSampleNote.TargetSampleId && SelectedNote.GetType().Name == "TargetSampleNote")
                {
                    targetSampleNote.IsSelected = true;
                    targetSampleNote.IsEditable = false;
                }
                SampleNotes.Add(targetSampleNote);
            }
        }

        if (CalsaLin.ProjectExecution.Instance.CurrentRun?.RunSample != null)
        {
            foreach (var preparedSample in CalsaLin.ProjectExecution.Instance.CurrentRun.RunSample)
            {
                var preparedSampleNote = new PreparedSampleNote()
                {
                    PreparedSample = preparedSample.PreparedSample,
                    PreparedSampleId = preparedSample.PreparedSampleId,
                    NoteId = SelectedNote.Note.NoteId,
                    Note = SelectedNote.Note,
                    IsEditable = isEditable
                };
                if (SelectedNote.LookupObjectId == preparedSampleNote.PreparedSampleId && SelectedNote.GetType().Name == "PreparedSampleNote")
                {
                    preparedSampleNote.IsSelected = true;
                    preparedSampleNote.IsEditable = false;
                }
                SampleNotes.Add(preparedSampleNote);
            }
        }

        // These checks run only after all three lists are complete. Each list is passed together
        // with the selected note.
        CalsaLin.StorageAbstractionLayer.CheckIfLookupAlreadyExists(SelectedNote, ReferenceNotes);
        CalsaLin.StorageAbstractionLayer.CheckIfLookupAlreadyExists(SelectedNote, DeviceNotes);
        CalsaLin.StorageAbstractionLayer.CheckIfLookupAlreadyExists(SelectedNote, SampleNotes);
    }


    /// <summary>
    /// The flag is lowered before the window closes.
    /// </summary>
    private void CloseNote_Click(object sender, RoutedEventArgs e)
    {
        CalsaLin.StorageAbstractionLayer.IsNotesBeingEdited = false;
        Close();
    }

    /// <summary>
    /// The note must have non-null text, though an empty string passes. Ticked lookups are gathered
    /// in order (references, devices, samples) and saved against the selected note's Note.
    /// </summary>
    private void SaveNote_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNote.Note?.Text == null)
        {
            MessageBox.Show("Note must have text to save", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var allReferenceNotes = new INoteLookup[] { };
        allReferenceNotes = [.. allReferenceNotes, .. ReferenceNotes.Where(n => n.IsSelected).Cast<INoteLookup>()];
        allReferenceNotes = [.. allReferenceNotes, .. DeviceNotes.Where(n => n.IsSelected).Cast<INoteLookup>()];
        allReferenceNotes = [.. allReferenceNotes, .. SampleNotes.Where(n => n.IsSelected).Cast<INoteLookup>()];
        CalsaLin.StorageAbstractionLayer.SaveReferenceNotes(allReferenceNotes, SelectedNote.Note);

        WaitingForSave = false; ;
        var idx = NoteHistory.IndexOf(SelectedNote);
        // Locks the saved note in the history so it can no longer be edited in this dialog.
        NoteHistory[idx].IsEditable = false;
        // Setting the selection to null makes the change callback return at once, so the three
        // lists are emptied explicitly below.
        SelectedNote = null;

        ReferenceNotes = [];
        DeviceNotes = [];
        SampleNotes = [];
    }

    /// <summary>
    /// Runs on every change of SelectedNote and ignores null. It rebuilds the link lists, and for a
    /// read-only note it also locks all their entries.
    /// </summary>
    private static void SelectedNote_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not AddNoteDialog noteDialog || noteDialog.SelectedNote == null)
            return;
        noteDialog.GenerateReferenceNoteLookups(noteDialog.SelectedNote.IsEditable);
        if (!noteDialog.SelectedNote.IsEditable)
        {
            noteDialog.DisableAllReferences();
        }
    }
    #endregion
}
