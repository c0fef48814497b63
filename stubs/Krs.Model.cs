// Replaces the Krs.Forms and Krs.Model libraries, which can't be had: reading a statement file, reading and
// removing its signatures, and signing it (enveloped XAdES), with only the members that jalreRel calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using eDeklaracje.Common;
using eDeklaracje.Entities;

namespace Krs.Forms
{
  public interface IFinancialStatementForm
  {
    XmlDocument Document { get; }
  }

  public class FinancialStatementForm : IFinancialStatementForm
  {
    public FinancialStatementForm(XmlDocument document)
    {
      Document = document;
    }

    public XmlDocument Document { get; private set; }
  }
}

namespace Krs.Model
{
  using Krs.Forms;

  public interface IFinancialStatementDataProvider
  {
    IFinancialStatementForm GetFinancialStatementData(string fileName);

    IFinancialStatementForm GetFinancialStatementData(string fileName, XmlDocument document);
  }

  public class FinancialStatementDataProvider : IFinancialStatementDataProvider
  {
    /// <summary>
    /// Whitespace is kept, so that the signatures in the file stay valid.
    /// </summary>
    public IFinancialStatementForm GetFinancialStatementData(string fileName)
    {
      XmlDocument document = new XmlDocument();
      document.PreserveWhitespace = true;
      document.Load(fileName);
      return new FinancialStatementForm(document);
    }

    public IFinancialStatementForm GetFinancialStatementData(string fileName, XmlDocument document)
    {
      return new FinancialStatementForm(document);
    }
  }

  public interface IFinancialStatementController
  {
    FinancialStatementSignature[] GetSignaturesInXML(XmlDocument doc);

    void RemoveAllSignaturesInXML(XmlDocument doc);
  }

  public class FinancialStatementController : IFinancialStatementController
  {
    /// <summary>
    /// One entry per ds:Signature: the subject of the certificate in its KeyInfo and its xades:SigningTime.
    /// </summary>
    public FinancialStatementSignature[] GetSignaturesInXML(XmlDocument doc)
    {
      List<FinancialStatementSignature> signatures = new List<FinancialStatementSignature>();
      foreach (XmlElement element in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
      {
        FinancialStatementSignature signature = new FinancialStatementSignature();
        XmlNode certificate = element.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0];
        if (certificate != null)
          signature.Signer = new X509Certificate2(Convert.FromBase64String(certificate.InnerText)).Subject;
        XmlNode signingTime = element.GetElementsByTagName("SigningTime", "*")[0];
        if (signingTime != null)
          signature.SigningTime = XmlConvert.ToDateTime(signingTime.InnerText, XmlDateTimeSerializationMode.Local);
        signatures.Add(signature);
      }
      return signatures.ToArray();
    }

    public void RemoveAllSignaturesInXML(XmlDocument doc)
    {
      foreach (XmlNode signature in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().ToList())
        signature.ParentNode.RemoveChild(signature);
    }
  }

  public interface IFinancialStatementConstructor
  {
    FinancialStatement ConstructFinancialStatement(IFinancialStatementForm form);
  }

  public class FinancialStatementConstructor : IFinancialStatementConstructor
  {
    public FinancialStatement ConstructFinancialStatement(IFinancialStatementForm form)
    {
      FinancialStatement statement = new FinancialStatement();
      statement.XmlFile = form.Document;
      return statement;
    }
  }

  public interface IDigitalSignatureProvider
  {
    List<XmlDocument> SignDocumentsXades(List<XmlDocument> xmlDocuments, X509Certificate2 certificate, string pinCode, IProgressReporter reporter);

    X509Certificate2 FindCertificateViaUI(string windowTitle, string message, IWin32Window parentWindow);

    X509Certificate2 GetDefaultCertificate();
  }

  public class DigitalSignatureProvider : IDigitalSignatureProvider
  {
    private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

    private IExceptionLogger logger;

    public DigitalSignatureProvider(IExceptionLogger logger)
    {
      this.logger = logger;
    }

    /// <summary>
    /// Each document is signed in a copy: an enveloped RSA-SHA256 signature appended to its root, with the
    /// certificate in KeyInfo and the signing time in signed XAdES properties. The PIN and the reporter are
    /// not used: keys in the user's store need no PIN.
    /// </summary>
    public List<XmlDocument> SignDocumentsXades(List<XmlDocument> xmlDocuments, X509Certificate2 certificate, string pinCode, IProgressReporter reporter)
    {
      List<XmlDocument> signedDocuments = new List<XmlDocument>();
      try
      {
        foreach (XmlDocument document in xmlDocuments)
        {
          XmlDocument signed = (XmlDocument)document.Clone();
          // A clone drops this setting, and without it Mono's SignedXml digests the content as if its whitespace were not there.
          signed.PreserveWhitespace = true;
          string id = "Signature-" + Guid.NewGuid().ToString("N");
          XmlDocument properties = new XmlDocument();
          properties.LoadXml(string.Format("<xades:QualifyingProperties xmlns:xades=\"{0}\" Target=\"#{1}\"><xades:SignedProperties Id=\"{1}-SignedProperties\">" +
            "<xades:SignedSignatureProperties><xades:SigningTime>{2:yyyy-MM-ddTHH:mm:ssZ}</xades:SigningTime></xades:SignedSignatureProperties>" +
            "</xades:SignedProperties></xades:QualifyingProperties>", XadesNamespace, id, DateTime.UtcNow));

          XadesSignedXml signedXml = new XadesSignedXml(signed, properties);
          signedXml.Signature.Id = id;
          signedXml.SigningKey = certificate.GetRSAPrivateKey();
          signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
          signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
          signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));

          Reference content = new Reference("");
          content.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
          content.AddTransform(new XmlDsigEnvelopedSignatureTransform());
          signedXml.AddReference(content);

          System.Security.Cryptography.Xml.DataObject qualifyingProperties = new System.Security.Cryptography.Xml.DataObject();
          qualifyingProperties.Data = properties.ChildNodes;
          signedXml.AddObject(qualifyingProperties);
          // Exclusive c14n, so that the digest holds once the properties sit inside the signature.
          Reference signedProperties = new Reference("#" + id + "-SignedProperties");
          signedProperties.Type = "http://uri.etsi.org/01903#SignedProperties";
          signedProperties.DigestMethod = content.DigestMethod;
          signedProperties.AddTransform(new XmlDsigExcC14NTransform());
          signedXml.AddReference(signedProperties);

          signedXml.ComputeSignature();
          signed.DocumentElement.AppendChild(signed.ImportNode(signedXml.GetXml(), true));
          signedDocuments.Add(signed);
        }
      }
      catch (Exception ex)
      {
        logger.LogException(ex, "Cannot sign");
        throw;
      }
      return signedDocuments;
    }

    /// <summary>
    /// A modal list of the certificates with a private key in the user's store; null when cancelled.
    /// </summary>
    public X509Certificate2 FindCertificateViaUI(string windowTitle, string message, IWin32Window parentWindow)
    {
      X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      using (Form form = new Form())
      {
        ListBox certificates = new ListBox();
        certificates.Dock = DockStyle.Fill;
        certificates.DisplayMember = "Subject";
        certificates.Items.AddRange(store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToArray());
        store.Close();
        form.Text = windowTitle;
        Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        form.Controls.AddRange(new Control[] { certificates, new Label { Text = message, Dock = DockStyle.Top }, buttons });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(parentWindow) == DialogResult.OK ? (X509Certificate2)certificates.SelectedItem : null;
      }
    }

    /// <summary>
    /// None is configured.
    /// </summary>
    public X509Certificate2 GetDefaultCertificate()
    {
      return null;
    }

    /// <summary>
    /// While signing, the signed properties are not yet in the document: their id is looked up beside it.
    /// </summary>
    private class XadesSignedXml : SignedXml
    {
      private XmlDocument properties;

      public XadesSignedXml(XmlDocument document, XmlDocument properties)
        : base(document)
      {
        this.properties = properties;
      }

      public override XmlElement GetIdElement(XmlDocument document, string idValue)
      {
        return base.GetIdElement(document, idValue) ?? base.GetIdElement(properties, idValue);
      }
    }
  }
}
