using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using eDeklaracje.Entities;
using eDeklaracje.eUslugiProxy;
using jalreRel.InterfaceImpl;
using Xunit;

namespace jalreRel.Tests
{
  public class LicenseTests
  {
    private static LicenseManager Manager()
    {
      return new LicenseManager(new ExceptionLogger(), new EUslugiProxy());
    }

    private static XmlDocument License()
    {
      XmlDocument license = new XmlDocument();
      // Unsigned on its own; its single period, from 2000 to 2999, covers today.
      license.LoadXml("<Licencja><Firma>Firma</Firma><Program>eSFViewer</Program><IdKth>1</IdKth>" +
        "<KRSOkresy><Okres DataOd=\"2000-01-01\" DataDo=\"2999-12-31\" /></KRSOkresy></Licencja>");
      return license;
    }

    [Fact]
    public void LicenceSignedWithAnotherKeyOrNoneLeavesNoLicensee()
    {
      XmlDocument license = License();
      SignedXml signedXml = new SignedXml(license);
      // A freshly generated key, so the signature is well formed but comes from a key the manager
      // cannot know.
      signedXml.SigningKey = new RSACryptoServiceProvider(1024);
      Reference reference = new Reference("");
      reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
      signedXml.AddReference(reference);
      signedXml.ComputeSignature();
      license.DocumentElement.AppendChild(license.ImportNode(signedXml.GetXml(), true));

      // The null pass covers the case of no licence file at all.
      foreach (XmlDocument document in new[] { license, null })
      {
        LicenseManager manager = Manager();
        manager.RefreshLicense(document);
        Assert.Null(manager.GetLicensee());
        Assert.False(manager.IsSfViewerLicenseValid());
      }
    }

    [Fact]
    public void PeriodMustReachTodayAndTheLastUse()
    {
      DateTime today = DateTime.Today;
      // The period always starts a year back; only its end varies.
      Func<DateTime, Licensee> licensee = dateTo => new Licensee("Firma", "eSFViewer", 1, 1, new string[0], new DateFromDateTo[0],
        new[] { new DateFromDateTo(today.AddYears(-1), dateTo) }, new DateFromDateTo[0]);
      LicenseManager manager = Manager();

      // A period ending today passes, one ending yesterday fails, and no licensee fails.
      Assert.True(manager.IsFinancialStatementLicensed("", today, today, today, licensee(today)));
      Assert.False(manager.IsFinancialStatementLicensed("", today, today, today, licensee(today.AddDays(-1))));
      Assert.False(manager.IsFinancialStatementLicensed("", today, today, today, null));
      // Moving the last use one day past the period's end makes the same licence fail.
      manager.LastUsedDate = today.AddDays(1);
      Assert.False(manager.IsFinancialStatementLicensed("", today, today, today, licensee(today)));
    }

    [Fact]
    public void RefusingServerRegistersNothingAndDropsTheLicence()
    {
      LicenseManager manager = Manager();
      Assert.False(manager.Register("any key"));

      manager.RefreshLicense(License());
      // The refusing proxy makes UpdateLicense report a change and drop the document, which is the
      // case in which Program deletes the licence file.
      Assert.True(manager.UpdateLicense());
      Assert.Null(manager.LicenseDoc);
    }
  }
}
