/*
 * Builds the registration form in code and hands its Zarejestruj and Pomoc clicks to the attached
 * presenter. AttachPresenter must run before the form is shown, since both click handlers call
 * through the presenter field.
 */
using System.Windows.Forms;
using eDeklaracje.Common;

namespace jalreRel.RegisterPres
{
  /// <summary>
  /// The registration dialog: a product key box with Zarejestruj, Pomoc and Anuluj.
  /// </summary>
  public class RegisterView : Form, IRegisterView
  {
    private TextBox productKey = new TextBox { Dock = DockStyle.Top };
    private IRegisterPresenter presenter;

    public RegisterView()
    {
      Text = "Rejestracja programu";
      // No DialogResult, so a click leaves the form open until the presenter closes it.
      Button register = new Button { Text = "Zarejestruj" };
      Button help = new Button { Text = "Pomoc" };
      Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
      register.Click += delegate { presenter.Register(); };
      help.Click += delegate { presenter.ShowHelp(); };
      FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
      buttons.Controls.AddRange(new Control[] { cancel, help, register });
      // The box is added ahead of its label so that, with both docked to the top, the label lays
      // out above the box.
      Controls.AddRange(new Control[] { productKey, new Label { Text = "Klucz produktu:", Dock = DockStyle.Top }, buttons });
      // Enter presses Zarejestruj and Escape presses Anuluj.
      AcceptButton = register;
      CancelButton = cancel;
    }

    public void AttachPresenter(IRegisterPresenter presenter)
    {
      this.presenter = presenter;
    }

    public DialogResult ShowMessage(string message, string title, MessageType type)
    {
      // Every type other than Error gets the information icon.
      return MessageBox.Show(this, message, title, MessageBoxButtons.OK,
        type == MessageType.Error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }

    public string ProductKey
    {
      get { return productKey.Text; }
    }
  }
}
