using System.Windows.Forms;
using eDeklaracje.Common;
using eDeklaracje.eUslugiProxy;
using jalreRel.InterfaceImpl;
using jalreRel.RegisterPres;
using Krs.Presentation.Module.HelpPres;
using Xunit;

namespace jalreRel.Tests
{
  public class RegisterTests
  {
    /// <summary>
    /// Records what the presenter shows; its dialog clicks Zarejestruj once.
    /// </summary>
    private class RecordingView : IRegisterView
    {
      public IRegisterPresenter Presenter;
      public string Message;
      public MessageType Type;
      public bool Closed;

      public void AttachPresenter(IRegisterPresenter presenter)
      {
        Presenter = presenter;
      }

      public DialogResult ShowMessage(string message, string title, MessageType type)
      {
        Message = message;
        Type = type;
        return DialogResult.OK;
      }

      public string ProductKey
      {
        get { return "any key"; }
      }

      public void Close()
      {
        Closed = true;
      }

      /// <summary>
      /// Returns Cancel as a closed window would; ShowView ignores this result and reports only its
      /// own registered flag.
      /// </summary>
      public DialogResult ShowDialog()
      {
        Presenter.Register();
        return DialogResult.Cancel;
      }
    }

    [Fact]
    public void RefusedKeyShowsTheErrorAndKeepsTheDialogOpen()
    {
      RecordingView view = new RecordingView();
      LicenseManager licenseManager = new LicenseManager(new ExceptionLogger(), new EUslugiProxy());
      Assert.False(new RegisterPresenter(view, licenseManager, new HelpPresenter()).ShowView());
      Assert.Equal("Rejestracja nie powiodła się", view.Message);
      Assert.Equal(MessageType.Error, view.Type);
      // Close is called only on success, so a refusal leaves the dialog open.
      Assert.False(view.Closed);
    }
  }
}
