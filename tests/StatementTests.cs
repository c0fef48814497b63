/*
 * Tests for reading, signing and saving financial statement XML files, and for the preview window
 * built on the same repository. xUnit makes a new instance for each test, so every test gets its
 * own temporary file, which the constructor fills and Dispose removes. Repository and Presenter
 * wire up the real collaborators, and RecordingErrorPresenter records what would otherwise be
 * shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using eDeklaracje.Entities;
using eDeklaracje.eUslugiProxy;
using jalreRel.InterfaceImpl;
using Krs.Model;
using Krs.Presentation.Module.CertyficatePres;
using Krs.Presentation.Module.ErrorPres;
using Krs.Presentation.Module.PreviewPres;
using Xunit;

// Mono's Windows Forms sets itself up once per process, and not safely from two threads at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalreRel.Tests
{
  public class StatementTests : IDisposable
  {
    private readonly string file = Path.GetTempFileName();

    public StatementTests()
    {
      // The default namespace, the prefixed attribute and the newline let the preview test check
      // that the text is shown exactly as written.
      File.WriteAllText(file, "<SprawozdanieFinansowe xmlns=\"urn:test\" xmlns:x=\"urn:other\">\n  <Nazwa x:rodzaj=\"pelna\">Firma</Nazwa>\n</SprawozdanieFinansowe>");
    }

    public void Dispose()
    {
      // File.Delete does not throw when the file is already gone, which happens after
      // MissingFileGoesToTheErrorPresenter.
      File.Delete(file);
    }

    private static FinancialStatementRepository Repository(string fileName)
    {
      FinancialStatementRepository repository = new FinancialStatementRepository(fileName, new FinancialStatementDataProvider(), new FinancialStatementConstructor());
      repository.SetController(new FinancialStatementController());
      return repository;
    }

    private static FinancialStatementPreviewPresMod Presenter(string fileName, IErrorPresenter errorPresenter)
    {
      return new FinancialStatementPreviewPresMod(new ApplicationController(), Repository(fileName), errorPresenter,
        new FinancialStatementConstructor(), new LicenseManager(new ExceptionLogger(), new EUslugiProxy()), new FinancialStatementController());
    }

    /// <summary>
    /// Keeps only the last exception passed to SetError and counts the ShowView calls, so a test
    /// can check that an error was reported exactly once.
    /// </summary>
    private class RecordingErrorPresenter : IErrorPresenter
    {
      public Exception Error;
      public int Shown;

      public void SetError(string message, string caption, Exception error)
      {
        Error = error;
      }

      public void ShowView()
      {
        Shown++;
      }
    }

    [Fact]
    public void PlainFileIsWorkingCopyWithoutSignatures()
    {
      FinancialStatement statement = Repository(file).GetFinancialStatementById(0);
      Assert.Equal(Folder.Roboczy, statement.Folder);
      Assert.Empty(statement.Signatures);
    }

    [Fact]
    public void SignedStatementIsSavedAndReadBack()
    {
      FinancialStatementRepository repository = Repository(file);
      FinancialStatement statement = repository.GetFinancialStatementById(0);
      X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx"), "test");
      // XAdES-signs a one-element list holding the statement's XML and keeps the first result as
      // the signed copy that the repository writes.
      statement.SignedXmlFile = new jalreRel.InterfaceImpl.DigitalSignatureProvider(new Krs.Model.DigitalSignatureProvider(new ExceptionLogger()))
        .SignDocumentsXades(new List<XmlDocument> { statement.XmlFile }, certificate, null, null)[0];
      repository.AddFinancialStatementSignature(statement, null);
      // Right after the add nothing is cached: the update reads the saved file and writes it again.
      repository.UpdateFinancialStatementSignature(new FinancialStatementSignature());

      // Reading back must take the folder, signer and time from the saved signature, yet give an
      // XmlFile with the Signature element removed.
      statement = repository.GetFinancialStatementById(0);
      Assert.Equal(Folder.RoboczyZPodpisem, statement.Folder);
      FinancialStatementSignature signature = Assert.Single(statement.Signatures);
      Assert.Equal(certificate.Subject, signature.Signer);
      Assert.InRange(signature.SigningTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
      Assert.Empty(statement.XmlFile.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl));

      XmlDocument saved = new XmlDocument();
      // Whitespace must be kept, or the canonicalized content would no longer match the digest in
      // the signature.
      saved.PreserveWhitespace = true;
      saved.Load(file);
      SignedXml signedXml = new SignedXml(saved);
      signedXml.LoadXml((XmlElement)saved.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
      // Passing true checks only the signature value against the certificate's key, not the
      // certificate chain.
      Assert.True(signedXml.CheckSignature(certificate, true));
    }

    [Fact]
    public void RepositoryWithoutFileNameWritesNothing()
    {
      // The statement has no document: a write would throw.
      Repository(null).AddFinancialStatementSignature(new FinancialStatement(), null);
    }

    [Fact]
    public void OnlyTheCertificatePresenterIsServed()
    {
      ApplicationController applicationController = new ApplicationController();
      // Presenters are found by their interface type; asking for the concrete class returns null.
      Assert.IsType<CertyficatePresenter>(applicationController.GetPresenter<ICertyficatePresenter>());
      Assert.Null(applicationController.GetPresenter<CertyficatePresenter>());
    }

    [Fact]
    public void UnlicensedWindowShowsTheStatementAndTheNotice()
    {
      // No license is set up in the test run, so the window opens in its restricted mode.
      FinancialStatementPreviewPresMod presenter = Presenter(file, new RecordingErrorPresenter());
      using (FinancialStatementPreviewView view = (FinancialStatementPreviewView)presenter.GetViewWindow())
      {
        view.Show();
        Assert.Contains("<Nazwa x:rodzaj=\"pelna\">Firma</Nazwa>", view.content.Text);
        Assert.Empty(view.signatures.Items);
        Assert.True(view.notice.Visible);
        Assert.Equal("Brak licencji - ograniczone korzystanie z programu", view.notice.Text);
        // Without a license, signing stays disabled.
        Assert.False(view.sign.Enabled);

        // The notice follows the presenter's property while the window is open.
        presenter.NoLicenseText = "Tryb ograniczony";
        Assert.Equal("Tryb ograniczony", view.notice.Text);
      }
    }

    [Fact]
    public void MissingFileGoesToTheErrorPresenter()
    {
      RecordingErrorPresenter errorPresenter = new RecordingErrorPresenter();
      // The file is removed before the window is built, so reading the statement fails with
      // FileNotFoundException.
      File.Delete(file);
      Presenter(file, errorPresenter).GetViewWindow().Dispose();
      Assert.IsType<FileNotFoundException>(errorPresenter.Error);
      Assert.Equal(1, errorPresenter.Shown);
    }
  }
}
