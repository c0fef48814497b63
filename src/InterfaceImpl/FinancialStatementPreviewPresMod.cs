/*
 * Extends the financial statement preview presenter so that its view shows a configurable
 * no-license notice and can be handed out as a WinForms Form.
 */
using Krs.Presentation.Module.PreviewPres;
using eDeklaracje.Common;
using eDeklaracje.DataAccess.Contracts;
using Krs.Presentation.Module.ErrorPres;
using Krs.Model;
using System.Windows.Forms;

namespace jalreRel.InterfaceImpl
{
  public class FinancialStatementPreviewPresMod : FinancialStatementPreviewPres
  {
    private string noLicenseText = "Brak licencji - ograniczone korzystanie z programu";
    
    public FinancialStatementPreviewPresMod(IApplicationController applicationController,
      IFinancialStatementRepository repository, IErrorPresenter errorPresenter, IFinancialStatementConstructor financialStatementConstructor,
      ILicenseManager licenseManager, IFinancialStatementController controller)
      : base(applicationController, repository, errorPresenter, financialStatementConstructor, licenseManager, controller)
    {
    }

    /// <summary>
    /// The setter pushes the new text into the view at once when a view already exists. Otherwise
    /// PrepareView applies the stored text when the view is prepared.
    /// </summary>
    public string NoLicenseText
    {
      get
      {
        return noLicenseText;
      }
      set
      {
        noLicenseText = value;
        if (view != null)
          view.NoLicnseText = noLicenseText;
      }
    }

    protected override void PrepareView()
    {
      base.PrepareView();
      view.NoLicnseText = noLicenseText;
    }

    /// <summary>
    /// Runs PrepareView on every call before returning, so each call repeats the base preparation.
    /// The cast throws InvalidCastException if the view is not a Form.
    /// </summary>
    public Form GetViewWindow()
    {
      PrepareView();
      return (Form)view;
    }
  }
}
