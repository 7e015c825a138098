/*
 * Base of the code-built dialogs: holds the window that the dialog builds and shows.
 */
namespace Quoting
{
    internal abstract class DialogBase
    {
        /// <summary>The window the dialog built (ControlFactory.CreateOwnedWindow).</summary>
        protected System.Windows.Window DialogWindow { get; set; }
    }
}
