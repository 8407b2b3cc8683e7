/*
 * Attached behavior that filters typing and pasting in a TextBox so its text stays a plain
 * unsigned decimal number. Setting the property to true subscribes the preview-input and paste
 * handlers, and setting it back to false removes them. Each handler builds the text the edit would
 * produce and rejects the edit when that text fails the pattern.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Money_Calendar.Behaviors;

/// <summary>
/// Brání psaní a vkládání jiných znaků než číslic a oddělovače desetinných míst do textového pole.
/// </summary>
public static class NumericTextBoxBehavior
{
    /// <summary>
    /// Only TextBox targets react, and the false default leaves every other element unaffected.
    /// </summary>
    public static readonly DependencyProperty IsDecimalInputProperty =
        DependencyProperty.RegisterAttached(
            "IsDecimalInput",
            typeof(bool),
            typeof(NumericTextBoxBehavior),
            new PropertyMetadata(false, OnIsDecimalInputChanged));

    public static void SetIsDecimalInput(DependencyObject element, bool value) =>
        element.SetValue(IsDecimalInputProperty, value);

    public static bool GetIsDecimalInput(DependencyObject element) =>
        (bool)element.GetValue(IsDecimalInputProperty);

    // Povolí prázdné pole, celá čísla i decimální část s oběma běžnými oddělovači.
    private static readonly Regex DecimalPattern = new(@"^\d*[.,]?\d*$", RegexOptions.Compiled);

    private static void OnIsDecimalInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
            return;

        if ((bool)e.NewValue)
        {
            textBox.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(textBox, OnPaste);
        }
        else
        {
            textBox.PreviewTextInput -= OnPreviewTextInput;
            DataObject.RemovePastingHandler(textBox, OnPaste);
        }
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var textBox = (TextBox)sender;
        // Marking the event handled keeps the character out of the box. With "12" and the caret at
        // the end, typing "." gives "12.", which passes, and typing "a" gives "12a", which is
        // blocked.
        e.Handled = !DecimalPattern.IsMatch(ProposedText(textBox, e.Text));
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        var textBox = (TextBox)sender;
        // Clipboard data that is not text is cancelled outright, and so is text that would make
        // the result invalid.
        if (e.DataObject.GetData(DataFormats.Text) is not string pasted ||
            !DecimalPattern.IsMatch(ProposedText(textBox, pasted)))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Builds the text as the box would after replacing the selection. "1234" with "23" selected
    /// and "9" inserted gives "194".
    /// </summary>
    private static string ProposedText(TextBox textBox, string insert)
    {
        string current = textBox.Text;
        int selectionStart = textBox.SelectionStart;
        int selectionLength = textBox.SelectionLength;

        return current.Substring(0, selectionStart) + insert +
            current.Substring(selectionStart + selectionLength);
    }
}
