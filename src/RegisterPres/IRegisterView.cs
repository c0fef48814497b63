/*
 * Dialog contract that the registration presenter drives: it supplies the entered product key,
 * shows messages, and is shown modally or closed.
 */
using System.Windows.Forms;
using eDeklaracje.Common;

namespace jalreRel.RegisterPres
{
  public interface IRegisterView
  {
    void AttachPresenter(IRegisterPresenter presenter);

    DialogResult ShowMessage(string message, string title, MessageType type);

    string ProductKey { get; }

    void Close();

    DialogResult ShowDialog();
  }
}
