/*
 * Contract for the registration dialog's presenter: showing the dialog, registering and offering
 * help.
 */
namespace jalreRel.RegisterPres
{
  public interface IRegisterPresenter
  {
    void Register();

    bool ShowView();

    void ShowHelp();
  }
}
