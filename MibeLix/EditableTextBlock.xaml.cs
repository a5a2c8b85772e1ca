using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MibeLix {
    /// <summary>
    /// Interaktionslogik für EditableTextBlock.xaml
    /// </summary>
    public partial class EditableTextBlock : UserControl {
        public static readonly DependencyProperty TextInsideProperty =
            DependencyProperty.Register(
                "TextInside",
                typeof(string),
                typeof(EditableTextBlock),
                new PropertyMetadata(OnTextInsideChanged));

        public string TextInside {
             get { return (string)GetValue(TextInsideProperty); }
             set { SetValue(TextInsideProperty, value); }
        }

        /// <summary>
        /// Collapses the control whenever the text is null or empty. It only sets Visible on the
        /// change from empty to non-empty, so visibility set elsewhere is left alone while the text
        /// stays non-empty.
        /// </summary>
        static void OnTextInsideChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e) {
            if ((e.NewValue == null) || (e.NewValue.ToString().Length == 0)) {
                ((EditableTextBlock)d).Visibility = Visibility.Collapsed;
            } else {
                if ((e.OldValue == null) || (e.OldValue.ToString().Length == 0)) {
                    ((EditableTextBlock)d).Visibility = Visibility.Visible;
                }
            }
        }

        public EditableTextBlock() {
            InitializeComponent();
            // Starts hidden because the change callback never fires for the initial null value.
            Visibility = Visibility.Collapsed;
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount == 2) {
                // Create the TextBox to show the text inside the TextBlock.
                TextBox editableTextBox = new TextBox();
                // A new read-only TextBox is built on every double-click and shows a copy of the
                // current text.
                editableTextBox.Name = "EditableTextBox";
                editableTextBox.Text = this.TB.Text;
                editableTextBox.IsReadOnly = true;
                editableTextBox.TextWrapping = TextWrapping.Wrap;
                editableTextBox.FontSize = 10;
                editableTextBox.MinHeight = 10;
                ScrollViewer.SetHorizontalScrollBarVisibility(editableTextBox, ScrollBarVisibility.Disabled);

                // Set up the data-binding.
                Binding binding = new Binding("TextInside");
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;

                // Hide the TextBlock and add the created TextBox in its place
                this.TBHolder.Visibility = Visibility.Collapsed;
                this.HolderGrid.Children.Add(editableTextBox);

                // Focus the TextBox and set up the handler for LostFocus
                editableTextBox.Focus();
                // Stops the double-click from reaching parent elements.
                e.Handled = true;
                editableTextBox.LostFocus += EditableTextBox_LostFocus;
                editableTextBox.PreviewMouseDown += TripleClickSelectingTextBox_PreviewMouseDown;
            }
        }

        // Custom logic for selecting a whole line on triple click.
        void TripleClickSelectingTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // A triple click selects the whole line under the caret instead of placing the caret.
            TextBox TextBox = sender as TextBox;
            if (e.ClickCount == 3) {
                SelectCurrentLine(TextBox);
                // Prevents Textbox.PreviewMouseDown event from setting caret position after SelectCurrentLine.
                e.Handled = true;
            }
        }

        private void SelectCurrentLine(TextBox txt) {
            // Calculate the current line by finding the carriage returns before and after CaretIndex.
            int CaretIndex = txt.CaretIndex;
            // Only '\r' separates lines. Example: for "ab\rcd" with the caret at 4, start is 3 and
            // end is 5, so "cd" is selected. With the caret at 0, the line starts at 0.
            int start = CaretIndex > 0 ? txt.Text.LastIndexOf('\r', CaretIndex - 1) + 1 : 0;
            int end = txt.Text.IndexOf('\r', CaretIndex);
            if (end == -1)
                end = txt.Text.Length;
            int length = end - start;

            // Select the whole line.
            txt.Select(start, length);
        }

        // Handler for the TextBox losing focus; put the TextBlock back in place of the TextBox
        private void EditableTextBox_LostFocus(object sender, RoutedEventArgs e) {
            TextBox TextBox = sender as TextBox;
            // The TextBox is discarded after losing focus, so the handler detaches itself and the
            // TextBlock is shown again.
            TextBox.LostFocus -= EditableTextBox_LostFocus;

            // Put back in the TextBlock, take out the TextBox 
            this.HolderGrid.Children.Remove(TextBox);
            TBHolder.Visibility = Visibility.Visible;
        }
    }
}
