/*
 * Wraps another IDigitalSignatureProvider and passes XAdES signing and interactive certificate
 * lookup straight to it, while answering the default-certificate request itself.
 */
using System.Collections.Generic;
using Krs.Model;
using eDeklaracje.Common;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace jalreRel.InterfaceImpl
{
  public class DigitalSignatureProvider : IDigitalSignatureProvider
  {
    /// <summary>
    /// Receives every forwarded call. The constructor assigns it without a null check, so a null
    /// argument fails only when the first forwarded call is made.
    /// </summary>
    private IDigitalSignatureProvider provider;

    public DigitalSignatureProvider(IDigitalSignatureProvider innerProvider)
    {
      this.provider = innerProvider;
    }

    public System.Collections.Generic.List<XmlDocument> SignDocumentsXades(List<XmlDocument> xmlDocuments, X509Certificate2 certificate, string pinCode, IProgressReporter reporter)
    {
      return provider.SignDocumentsXades(xmlDocuments, certificate, pinCode, reporter);
    }

    public X509Certificate2 FindCertificateViaUI(string windowTitle, string message, IWin32Window parentWindow)
    {
      return provider.FindCertificateViaUI(windowTitle, message, parentWindow);      
    }

    /// <summary>
    /// Does not consult the inner provider and returns null every time, so this wrapper never
    /// preselects a certificate.
    /// </summary>
    public X509Certificate2 GetDefaultCertificate()
    {
      return null;
    }
  }
}
