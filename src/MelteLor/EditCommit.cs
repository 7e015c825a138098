/*
 * Makes Enter push the focused TextBox's text to its binding source immediately, instead of
 * waiting for the binding's usual trigger. Attach adds one handler per call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
#nullable disable

namespace MelteLor
{

/// <summary>Hace que Enter confirme el valor de la caja de texto que tiene el foco.</summary>
public static class EditCommit
{
    public static void Attach(Window window)
    {
        window.PreviewKeyDown += CommitTextBoxOnReturn;
    }

    private static void CommitTextBoxOnReturn(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // A TextBox without a Text binding is left alone. The event is not marked handled, so
        // Enter still reaches other handlers.
        if (Keyboard.FocusedElement is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }
}

}
