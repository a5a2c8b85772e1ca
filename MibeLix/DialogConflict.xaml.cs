/*
 * Shows a copy conflict between a task's source and final destination file and records the user's
 * choice. The constructor wraps both paths in FileInfo objects, then ShowData fills the grid with
 * folders, dates and sizes and highlights whichever side is newer or larger. A button click writes
 * a per-file resolution onto the task or a job-wide one onto the parent job, then closes the
 * dialog through DialogResult. The name of the last chosen button is kept in a static field, so
 * each later dialog focuses that same button once it has rendered.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Alphaleonis.Win32.Filesystem;

namespace MibeLix {
    /// <summary>
    /// Interaktionslogik für DialogConflict.xaml
    /// </summary>
    public partial class DialogConflict : Window {
        TaskmasterTask _task;
        TaskmasterJob _parentJob;
        FileInfo FileSource, FileDestination;
        /// <summary>
        /// Set only by non-cancel choices; it stays null until the first such click, and the focus
        /// then falls back to the overwrite button.
        /// </summary>
        static string _lastClickedButtonName; // Static to persist across dialog instances

        public DialogConflict(TaskmasterTask task, TaskmasterJob parentJob) {
            _parentJob = parentJob;
            _task = task;
            // InitializeComponent must run before ShowData, since ShowData writes to the named
            // controls it creates.
            InitializeComponent();
            SizeToContent = SizeToContent.WidthAndHeight;
            // ShowData reads FileSource and FileDestination, so both have to be set before it is
            // called.
            this.SetSourceAndDestination(task.FullName, task.FullNameFinal);
            ShowData();
        }
        
        protected override void OnContentRendered(EventArgs e) {
            base.OnContentRendered(e);
            
            // Force complete background render cycle
            this.InvalidateVisual(); // Forces complete redraw
            
            // Ensure the dialog window has proper keyboard focus
            var windowInterop = new WindowInteropHelper(this);
            windowInterop.EnsureHandle();
            
            // Focus remembered button or default Overwrite (searching by name)
            string buttonName = _lastClickedButtonName ?? "BtnOverwrite";
            // If the remembered name does not resolve to a Button in this window, BtnOverwrite is
            // focused instead.
            var targetButton = this.FindName(buttonName) as System.Windows.Controls.Button ?? this.BtnOverwrite;
            
            targetButton.Focus();
            Keyboard.Focus(targetButton);
        }

        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
        }

        private bool SetSourceAndDestination(string src, string dest) {
            FileSource = new FileInfo(src);
            FileDestination = new FileInfo(dest);
            return true;
        }

        public void ShowData() {
            var sourceHighlight = (SolidColorBrush)new BrushConverter().ConvertFrom("#6CC655");
            var destinationHighlight = (SolidColorBrush)new BrushConverter().ConvertFrom("#88cd5b4d");
            Path1.Text = Path.GetDirectoryName(FileSource.FullName) + "\\";
            Path2.Text = Path.GetDirectoryName(FileDestination.FullName) + "\\";
            // Only the destination's file name is shown, and spanning both rows lets that one cell
            // stand for both sides.
            File1.Text = Path.GetFileName(FileDestination.FullName);
            System.Windows.Controls.Grid.SetRowSpan(File1, 2);

            // Dates are first compared as formatted text, so two times that differ only below the
            // string's precision, for example 10:00:00.3 and 10:00:00.7, collapse into one cell;
            // only when the strings differ do the branches below compare the exact values.
            string d1 = FileSource.LastWriteTime.ToString();
            string d2 = FileDestination.LastWriteTime.ToString();
            Date1.Text = d1;
            Date2.Text = d2;
            // Equal values collapse into one cell spanning both rows. Otherwise the source row is
            // highlighted when it is newer, and the destination row when it is newer.
            if (d1 == d2) {
                System.Windows.Controls.Grid.SetRowSpan(Date1, 2);
                Date2.Visibility = Visibility.Collapsed;
            } else if (FileSource.LastWriteTime > FileDestination.LastWriteTime) {
                Date1.Background = sourceHighlight;
            } else {
                Date2.Background = destinationHighlight;
            }
            
            // Sizes are shown in bytes with a " B" suffix; equal strings here mean equal lengths.
            string sizes1 = FileSource.Length.ToString() + " B";
            string sizes2 = FileDestination.Length.ToString() + " B";
            this.Size1.Text = sizes1;
            this.Size2.Text = sizes2;
            // The same rule applies to sizes: a larger source or a larger destination is
            // highlighted. Equal lengths share one cell.
            if (sizes1 == sizes2) {
                System.Windows.Controls.Grid.SetRowSpan(Size1, 2);
                Size2.Visibility = Visibility.Collapsed;
            } else if (FileSource.Length > FileDestination.Length) {
                Size1.Background = sourceHighlight;
            } else {
                Size2.Background = destinationHighlight;
            }
        }
        
        /// <summary>
        /// Returns false when either file's information cannot be read, because any exception is
        /// swallowed.
        /// </summary>
        private bool IsNewer(string sourceFile, string destFile) {
            try {
                FileInfo fi1 = new FileInfo(sourceFile);
                FileInfo fi2 = new FileInfo(destFile);
                if (fi1.LastWriteTime > fi2.LastWriteTime) {
                    return true;
                } else { return false; }
            } catch (Exception) { }
            return false;
        }

        private void Btn_Click(object sender, RoutedEventArgs e) {
            FrameworkElement btn = e.Source as FrameworkElement;
            // Choices ending in "All" are stored on the parent job rather than on the current
            // task.
            switch (btn.Name) {
                case "BtnOverwrite":
                    _lastClickedButtonName = btn.Name;
                    _task.ConflictResolution = ConflictResolutionsTask.OverwriteOne;
                    break;
                case "BtnOverwriteAll":
                    _lastClickedButtonName = btn.Name;
                    _parentJob.ConflictResolution = ConflictResolutionsJob.OverwriteAll;
                    break;
                case "BtnOverwriteAllOlder":
                    _lastClickedButtonName = btn.Name;
                    _parentJob.ConflictResolution = ConflictResolutionsJob.UpdateAll;
                    break;
                case "BtnSkip":
                    _lastClickedButtonName = btn.Name;
                    _task.ConflictResolution = ConflictResolutionsTask.SkipOne;
                    break;
                case "BtnSkipAll":
                    _lastClickedButtonName = btn.Name;
                    _parentJob.ConflictResolution = ConflictResolutionsJob.SkipAll;
                    break;
                case "BtnRename":
                    _lastClickedButtonName = btn.Name;
                    _task.ConflictResolution = ConflictResolutionsTask.RenameOne;
                    break;
                case "BtnRenameAll":
                    _lastClickedButtonName = btn.Name;
                    _parentJob.ConflictResolution = ConflictResolutionsJob.RenameAll;
                    break;
                // Any unrecognized sender name is handled like Cancel, which also leaves the
                // remembered button unchanged.
                default:
                case "BtnCancel":
                    _parentJob.ConflictResolution = ConflictResolutionsJob.CancelAll;
                    DialogResult = false;
                    return;
            }
            // Setting DialogResult on a window shown with ShowDialog closes it and hands the value
            // back to the caller.
            DialogResult = true;
        }
    }
}
