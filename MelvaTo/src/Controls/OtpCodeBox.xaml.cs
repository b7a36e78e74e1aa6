/*
 * Splits entry of a six-digit code across six one-character text boxes, moving focus forward as
 * digits arrive and back on Backspace in an empty box. Typing, pasting and Clear all raise the
 * shared _suppressEvents flag around their own text writes so those writes do not re-enter
 * Box_TextChanging. Typing and pasting end in CheckCompleted, which raises Completed with the
 * joined code when every box holds a digit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;

namespace MelvaTo.Controls;

public sealed partial class OtpCodeBox : UserControl
{
    /// <summary>
    /// True while code itself writes box text, so the TextChanging handler skips re-filtering and
    /// focus moves.
    /// </summary>
    private bool _suppressEvents;

    private TextBox[] Boxes => [Box0, Box1, Box2, Box3, Box4, Box5];

    /// <summary>Current code, concatenated in box order.</summary>
    public string Text => string.Concat(Boxes.Select(b => b.Text));

    /// <summary>Raised once all 6 digits are entered.</summary>
    public event EventHandler<string>? Completed;

    public OtpCodeBox()
    {
        InitializeComponent();
        foreach (var tb in Boxes)
        {
            tb.TextChanging += Box_TextChanging;
            tb.KeyDown += Box_KeyDown;
            tb.Paste += Box_Paste;
        }
    }

    public void Clear()
    {
        _suppressEvents = true;
        foreach (var tb in Boxes)
            tb.Text = "";
        _suppressEvents = false;
        Box0.Focus(FocusState.Programmatic);
    }

    private void Box_TextChanging(TextBox sender, TextBoxTextChangingEventArgs args)
    {
        if (_suppressEvents)
            return;

        var text = sender.Text;
        // Keeps only the last character, so typing 7 into a box holding 3 leaves "7".
        if (text.Length > 1)
            text = text[^1..];
        if (text.Length == 1 && !char.IsDigit(text[0]))
            text = "";
        if (sender.Text != text)
        {
            _suppressEvents = true;
            sender.Text = text;
            sender.SelectionStart = text.Length;
            _suppressEvents = false;
        }

        if (text.Length == 1)
        {
            var index = Array.IndexOf(Boxes, sender);
            // Box5 has no successor, so focus stays on it.
            if (index is >= 0 and < 5)
                Boxes[index + 1].Focus(FocusState.Programmatic);
        }

        CheckCompleted();
    }

    private void Box_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Back)
            return;

        var box = (TextBox)sender;
        if (!string.IsNullOrEmpty(box.Text))
            return;

        var index = Array.IndexOf(Boxes, box);
        // Backspace in an empty first box has no earlier box to return to.
        if (index <= 0)
            return;

        var prev = Boxes[index - 1];
        prev.Focus(FocusState.Programmatic);
        prev.SelectionStart = prev.Text.Length;
    }

    private void Box_Paste(object sender, TextControlPasteEventArgs e)
    {
        // Cancels the default paste into one box so the digits can be spread across all six.
        e.Handled = true;
        _ = HandlePasteAsync();
    }

    private async Task HandlePasteAsync()
    {
        var dataPackage = Clipboard.GetContent();
        if (!dataPackage.Contains(StandardDataFormats.Text))
            return;

        var pasted = new string((await dataPackage.GetTextAsync())
            .Where(char.IsDigit).ToArray());
        if (pasted.Length == 0)
            return;

        if (pasted.Length > Boxes.Length)
            pasted = pasted[..Boxes.Length];

        _suppressEvents = true;
        for (int i = 0; i < Boxes.Length; i++)
            Boxes[i].Text = i < pasted.Length ? pasted[i].ToString() : "";
        _suppressEvents = false;

        // Focus lands after the last pasted digit: pasting "123" focuses Box3, while six digits
        // clamp to Box5.
        var focus = Math.Min(pasted.Length, Boxes.Length - 1);
        Boxes[focus].Focus(FocusState.Programmatic);

        CheckCompleted();
    }

    private void CheckCompleted()
    {
        var code = Text;
        // A length of six with only digits means each box holds exactly one digit.
        if (code.Length == Boxes.Length && code.All(char.IsDigit))
            Completed?.Invoke(this, code);
    }
}
