// Replaces the Krs.Presentation.Module library, which can't be had: the error presenter's contract, a
// stand-in for the help system (HelpPres), the certificate dialog (CertyficatePres) and the preview window
// (PreviewPres), with only the members that jalreRel calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using eDeklaracje.Common;
using eDeklaracje.DataAccess.Contracts;
using eDeklaracje.Entities;
using Krs.Model;

namespace Krs.Presentation.Module.ErrorPres
{
  public interface IErrorPresenter
  {
    void SetError(string message, string caption, Exception error);

    void ShowView();
  }
}

namespace Krs.Presentation.Module.HelpPres
{
  /// <summary>
  /// Stand-in for the help system: the text that the caller gives, in a message box.
  /// </summary>
  public class HelpPresenter
  {
    public void ShowHelp(string topic)
    {
      MessageBox.Show(topic, "Pomoc", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
  }
}

namespace Krs.Presentation.Module.CertyficatePres
{
  using Krs.Presentation.Module.HelpPres;

  public interface ICertyficatePresenter
  {
    List<XmlDocument> SignDocuments(List<XmlDocument> documents);
  }

  public class CertyficatePresenter : ICertyficatePresenter
  {
    private IDigitalSignatureProvider signatureProvider;
    private CertificateView view;

    public CertyficatePresenter(IDigitalSignatureProvider signatureProvider, CertificateView view, HelpPresenter helpPresenter)
    {
      this.signatureProvider = signatureProvider;
      this.view = view;
      view.HelpRequested += delegate { helpPresenter.ShowHelp("Podpisz składa podpis wybranym certyfikatem, Anuluj kończy bez podpisu."); };
    }

    /// <summary>
    /// Null when no certificate is chosen or the user cancels.
    /// </summary>
    public List<XmlDocument> SignDocuments(List<XmlDocument> documents)
    {
      X509Certificate2 certificate = signatureProvider.GetDefaultCertificate() ??
        signatureProvider.FindCertificateViaUI("Wybór certyfikatu", "Wybierz certyfikat do podpisania sprawozdania:", null);
      if (certificate == null)
        return null;

      view.Signer = certificate.Subject;
      if (view.ShowDialog() != DialogResult.OK)
        return null;
      return signatureProvider.SignDocumentsXades(documents, certificate, null, null);
    }
  }

  public class CertificateView : Form
  {
    private Label signer = new Label { Dock = DockStyle.Fill };

    public CertificateView()
    {
      Text = "Podpis sprawozdania";
      Button sign = new Button { Text = "Podpisz", DialogResult = DialogResult.OK };
      Button help = new Button { Text = "Pomoc" };
      Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
      help.Click += delegate { OnHelpRequested(new HelpEventArgs(Point.Empty)); };
      FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
      buttons.Controls.AddRange(new Control[] { cancel, help, sign });
      Controls.AddRange(new Control[] { signer, buttons });
      AcceptButton = sign;
      CancelButton = cancel;
    }

    public string Signer
    {
      set { signer.Text = "Podpisujący: " + value; }
    }
  }
}

namespace Krs.Presentation.Module.PreviewPres
{
  using Krs.Presentation.Module.CertyficatePres;
  using Krs.Presentation.Module.ErrorPres;

  public interface IFinancialStatementPreviewView
  {
    string NoLicnseText { set; }

    event EventHandler SignRequested;

    void ShowStatement(XmlDocument statement, FinancialStatementSignature[] signatures, bool licensed);
  }

  public class FinancialStatementPreviewView : Form, IFinancialStatementPreviewView
  {
    internal TextBox content = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, TabStop = false };
    internal Label notice = new Label { Dock = DockStyle.Top, ForeColor = Color.Red };
    internal ListBox signatures = new ListBox { Dock = DockStyle.Bottom };
    internal Button sign = new Button { Dock = DockStyle.Bottom, Text = "Podpisz" };

    public event EventHandler SignRequested;

    public FinancialStatementPreviewView()
    {
      Text = "Sprawozdanie finansowe";
      Size = new Size(800, 600);
      sign.Click += delegate { SignRequested(this, EventArgs.Empty); };
      Controls.AddRange(new Control[] { content, notice, signatures, sign });
    }

    public string NoLicnseText
    {
      set { notice.Text = value; }
    }

    /// <summary>
    /// Unlicensed, the notice shows and signing is off.
    /// </summary>
    public void ShowStatement(XmlDocument statement, FinancialStatementSignature[] signatures, bool licensed)
    {
      content.Text = XDocument.Parse(statement.OuterXml).ToString();
      this.signatures.Items.Clear();
      foreach (FinancialStatementSignature signature in signatures)
        this.signatures.Items.Add(signature.Signer + ", " + signature.SigningTime);
      notice.Visible = !licensed;
      sign.Enabled = licensed;
    }
  }

  public class FinancialStatementPreviewPres
  {
    protected IFinancialStatementPreviewView view;

    private IApplicationController applicationController;
    private IFinancialStatementRepository repository;
    private IErrorPresenter errorPresenter;
    private ILicenseManager licenseManager;
    private IFinancialStatementController controller;

    public FinancialStatementPreviewPres(IApplicationController applicationController, IFinancialStatementRepository repository,
      IErrorPresenter errorPresenter, IFinancialStatementConstructor financialStatementConstructor, ILicenseManager licenseManager,
      IFinancialStatementController controller)
    {
      this.applicationController = applicationController;
      this.repository = repository;
      this.errorPresenter = errorPresenter;
      this.licenseManager = licenseManager;
      this.controller = controller;
    }

    /// <summary>
    /// Creates the view once and fills it on every call.
    /// </summary>
    protected virtual void PrepareView()
    {
      if (view == null)
      {
        view = new FinancialStatementPreviewView();
        view.SignRequested += delegate { Sign(); };
      }
      try
      {
        FinancialStatement statement = repository.GetFinancialStatementById(0);
        view.ShowStatement(statement.XmlFile, statement.Signatures, licenseManager.IsSfViewerLicenseValid());
      }
      catch (Exception ex)
      {
        ShowError("Nie można odczytać sprawozdania finansowego.", ex);
      }
    }

    /// <summary>
    /// Signs the signed copy where there is one, so that earlier signatures stay; the saved file is read again.
    /// </summary>
    private void Sign()
    {
      try
      {
        FinancialStatement statement = repository.GetFinancialStatementById(0);
        List<XmlDocument> signed = applicationController.GetPresenter<ICertyficatePresenter>()
          .SignDocuments(new List<XmlDocument> { statement.SignedXmlFile ?? statement.XmlFile });
        if (signed == null)
          return;
        statement.SignedXmlFile = signed[0];
        FinancialStatementSignature[] signatures = controller.GetSignaturesInXML(signed[0]);
        repository.AddFinancialStatementSignature(statement, signatures[signatures.Length - 1]);
      }
      catch (Exception ex)
      {
        ShowError("Podpisanie sprawozdania nie powiodło się.", ex);
        return;
      }
      PrepareView();
    }

    private void ShowError(string message, Exception ex)
    {
      errorPresenter.SetError(message, "Błąd", ex);
      errorPresenter.ShowView();
    }
  }
}
