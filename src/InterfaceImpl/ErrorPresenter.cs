/*
 * Holds a message, a caption and an optional exception, set together through SetError, and shows
 * them in a modal WinForms error box when ShowView is called.
 */
using System;
using System.Linq;
using System.Text;
using Krs.Presentation.Module.ErrorPres;
using System.Windows.Forms;

namespace jalreRel.InterfaceImpl
{
  class ErrorPresenter : IErrorPresenter
  {
    public string Caption { get; set; }

    public string Message { get; set; }

    public Exception Error { get; set; }

    public void SetError(string message, string caption, Exception error)
    {
      this.Message = message;
      this.Caption = caption;
      this.Error = error;
    }

    public void ShowView()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append(Message);
      // When an exception is set, its Message goes on a second line after a Polish details label.
      // Without an exception only Message is shown; unset properties show as empty text.
      if (Error != null)
        builder.AppendLine().Append("Szczegóły błedu:").Append(" ").Append(Error.Message);
      MessageBox.Show(builder.ToString(), Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);            
    }
  }
}
