/*
 * Starts the viewer in a fixed order. It reads any licence XML from the program folder into the
 * licence manager and lets the server update it, then writes the file back or deletes it. When the
 * viewer licence is not valid it offers registration. Only then does it take a statement file from
 * the first argument or an open-file dialog. The path feeds a repository wired with a data
 * provider, a constructor and a signature controller, and the preview presenter shares that
 * constructor, that controller and the licence manager.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using eDeklaracje.eUslugiProxy;
using jalreRel.InterfaceImpl;
using jalreRel.RegisterPres;
using Krs.Model;
using Krs.Presentation.Module.HelpPres;

namespace jalreRel
{
  static class Program
  {
    /// <summary>
    /// Checks the licence file beside the program (unlicensed, the registration dialog is offered), then shows
    /// the statement file given as the argument or chosen in an open-file dialog.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      Application.EnableVisualStyles();
      LicenseManager licenseManager = new LicenseManager(new ExceptionLogger(), new EUslugiProxy());
      // The licence is looked up beside the executable rather than in the working folder, so the
      // same file is found whatever folder the program starts from.
      string licenseFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseManager.LicenseFileName);
      XmlDocument license = null;
      if (File.Exists(licenseFile))
      {
        license = new XmlDocument();
        try
        {
          license.Load(licenseFile);
        }
        catch (XmlException)
        {
          // A file that is not XML counts as no licence.
          license = null;
        }
      }
      // Called with null too; as the tests show, a missing or unverifiable licence leaves the
      // manager with no licensee.
      licenseManager.RefreshLicense(license);
      // Only a licence read from disk is sent for update. When the update reports a change, a null
      // LicenseDoc deletes the file and any other document overwrites it; with the refusing server
      // the tests show the null case.
      if (license != null && licenseManager.UpdateLicense())
      {
        if (licenseManager.LicenseDoc == null)
          File.Delete(licenseFile);
        else
          licenseManager.LicenseDoc.Save(licenseFile);
      }
      // A cancelled dialog returns false, so the program goes on unlicensed and writes nothing.
      if (!licenseManager.IsSfViewerLicenseValid() &&
        new RegisterPresenter(new RegisterView(), licenseManager, new HelpPresenter()).ShowView())
        licenseManager.LicenseDoc.Save(licenseFile);

      // Only the first argument is used; any further ones are ignored.
      string fileName = args.Length > 0 ? args[0] : null;
      if (fileName == null)
      {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Pliki XML (*.xml)|*.xml|Wszystkie pliki (*.*)|*.*" })
        {
          if (dialog.ShowDialog() == DialogResult.OK)
            fileName = dialog.FileName;
        }
      }
      // A cancelled open-file dialog ends the program without showing any window.
      if (fileName == null)
        return;

      FinancialStatementDataProvider dataProvider = new FinancialStatementDataProvider();
      FinancialStatementConstructor constructor = new FinancialStatementConstructor();
      // The same constructor and controller instances go both to the repository and to the
      // presenter.
      FinancialStatementController controller = new FinancialStatementController();
      FinancialStatementRepository repository = new FinancialStatementRepository(fileName, dataProvider, constructor);
      repository.SetController(controller);
      FinancialStatementPreviewPresMod presenter = new FinancialStatementPreviewPresMod(new ApplicationController(), repository,
        new ErrorPresenter(), constructor, licenseManager, controller);
      // Blocks until the preview window closes.
      Application.Run(presenter.GetViewWindow());
    }
  }
}
