using eDeklaracje.Common;
using Krs.Presentation.Module.HelpPres;

namespace jalreRel.RegisterPres
{
  /// <summary>
  /// Sends the product key from the dialog to the licence manager.
  /// </summary>
  public class RegisterPresenter : IRegisterPresenter
  {
    private IRegisterView view;
    private ILicenseManager licenseManager;
    private HelpPresenter helpPresenter;

    private bool registered = false;

    public RegisterPresenter(IRegisterView view, ILicenseManager licenseManager, HelpPresenter helpPresenter)
    {
      this.view = view;
      this.licenseManager = licenseManager;
      this.helpPresenter = helpPresenter;
    }

    /// <summary>
    /// A refusal keeps the dialog open; success closes it.
    /// </summary>
    public void Register()
    {
      if (licenseManager.Register(view.ProductKey))
      {
        registered = true;
        view.ShowMessage("Program został zarejestrowany.", "Rejestracja", MessageType.Information);
        view.Close();
      }
      else
      {
        view.ShowMessage("Rejestracja nie powiodła się", "Rejestracja", MessageType.Error);
      }
    }

    /// <summary>
    /// True only when the key was registered.
    /// </summary>
    public bool ShowView()
    {
      view.AttachPresenter(this);
      view.ShowDialog();
      return registered;
    }

    public void ShowHelp()
    {
      helpPresenter.ShowHelp("Wpisz klucz produktu otrzymany przy zakupie programu i wybierz Zarejestruj. Anuluj uruchamia program bez licencji.");
    }
  }
}
