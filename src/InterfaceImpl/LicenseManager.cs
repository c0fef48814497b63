/*
 * Manages a signed XML license for the viewer program. Documents come from the registration
 * service (Register, UpdateLicense) or from a caller (RefreshLicense). A document is accepted only
 * if its signature verifies against an embedded RSA key and covers the whole document, its program
 * name matches, and any recorded hardware id matches this machine's board fingerprint. Accepted
 * documents are parsed into RegistrationData, which serves as the Licensee. Financial statement
 * checks compare licensed period end dates with the later of LastUsedDate and today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Management;
using eDeklaracje.eUslugiProxy;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using eDeklaracje.Common;
using eDeklaracje.Entities;

namespace jalreRel.InterfaceImpl
{
  internal class LicenseManager : ILicenseManager
  {
    internal const string LicenseFileName = "ObInfDok.infra";
    /// <summary>
    /// RSA public key in .NET RSAKeyValue XML form. VerifySignature loads it on every call.
    /// </summary>
    private const string XmlSignaturePublicKey = "<RSAKeyValue><Modulus>kOAEegEtXP6HYaX0sAUSrOQ/DMx/SUF8jRHco6NqljAMcJsLZTrwVkLMSPs9om9OBZtPJ4BHL6rACjXVE37WT9F0D5l0MEvG2eeBlBC9mLoFRhY8J/HXjQriV8hbyhG3JrIWgdN1+jzSUalNNEpI12B8FaidjUb1MYK63fp2Ugk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private IExceptionLogger logger;
    private IEUslugiProxy eUslugiProxy;

    /// <summary>
    /// Parsed licensee from the last accepted document. It is null when no document was given,
    /// verification failed or parsing failed.
    /// </summary>
    private RegistrationData licenseData;
    private XmlDocument licenseDoc;

    private const string ProgramNameViewer = "eSFViewer";

    public LicenseManager(IExceptionLogger logger, IEUslugiProxy proxy)
    {
      if (logger == null)
      {
        throw new ArgumentNullException("logger");
      }
      if (proxy == null)
      {
        throw new ArgumentNullException("proxy");
      }
      this.logger = logger;
      this.eUslugiProxy = proxy;
    }

    #region ILicenseManager Members

    /// <summary>
    /// Stores the document before checking it, so LicenseDoc reflects it even when CheckLicense
    /// rejects it. licenseData then becomes either null or the parsed data.
    /// </summary>
    public void RefreshLicense(XmlDocument license)
    {
      this.licenseDoc = license;
      if (license == null)
      {
        licenseData = null;
        return;
      }

      if (!CheckLicense(license))
      {
        licenseData = null;
        return;
      }

      licenseData = GetRegistrationData(license);
    }

    public XmlDocument LicenseDoc
    {
      get
      {
        return this.licenseDoc;
      }
    }

    public Licensee GetLicensee()
    {
      return this.licenseData;
    }

    public DateTime? LastUsedDate
    {
      get;
      set;
    }

    /// <summary>
    /// Any exception during the check is swallowed and reported as false.
    /// </summary>
    public bool IsSfViewerLicenseValid()
    {
      bool result = false;

      try
      {
        DateTime komputerData = MaxData(LastUsedDate, DateTime.Today, DateTime.Today);

        result = this.GetLicensee() != null &&
          this.IsFinancialStatementLicensed("", komputerData, komputerData, komputerData);
      }
      catch
      {
      }

      return result;
    }

    /// <summary>
    /// This manager never licenses form types or JPK documents, whatever the arguments are.
    /// </summary>
    public bool IsFormTypeLicensed(string taxDeclarationFormType)
    {
      return false;
    }

    public bool IsFormTypeLicensed(string taxDeclarationFormType, Licensee licensee)
    {
      return false;
    }

    public bool IsJpkDocumentLicensed(string jpkDocumentCode, DateTime jpkDateFrom, DateTime jpkDateTo)
    {
      return false;
    }


        public bool IsJpkDocumentLicensed(string jpkDocumentCode, DateTime jpkDateFrom, DateTime jpkDateTo, eDeklaracje.Entities.Licensee licensee)
        {
            return IsJpkDocumentLicensed(jpkDocumentCode, jpkDateFrom, jpkDateTo);
        }

    public bool IsFinancialStatementLicensed(string statementCode, DateTime dateFrom, 
      DateTime dateTo, DateTime dateCreated)
    {
      Licensee licensee = this.GetLicensee();
      return this.IsFinancialStatementLicensed(statementCode, dateFrom, dateTo, dateCreated, licensee);
    }

    /// <summary>
    /// All three incoming dates are replaced by the later of LastUsedDate and today, and
    /// statementCode is ignored, so only that computed day matters. Example: if LastUsedDate is
    /// later than today, a period ending today no longer qualifies.
    /// </summary>
    public bool IsFinancialStatementLicensed(string statementCode, DateTime dateFrom, DateTime dateTo, DateTime dateCreated, Licensee licensee)
    {
      DateTime komputerData = MaxData(LastUsedDate, DateTime.Today, DateTime.Today);
      dateFrom = komputerData;
      dateTo = komputerData;
      dateCreated = komputerData;
      if (dateTo < dateFrom)
      {
        DateTime tmp = dateTo;
        dateTo = dateFrom;
        dateFrom = tmp;
      }

      // Both Any checks compare against the same day. The result is therefore true when at least
      // one licensed period ends on or after it; period start dates are not looked at.
      return licensee != null && licensee.LicensedFinancialStatementPeriods != null &&
        licensee.LicensedFinancialStatementPeriods.Any(p => p.DateTo >= dateTo) &&
        licensee.LicensedFinancialStatementPeriods.Any(p => p.DateTo >= dateCreated);
    }

    /// <summary>
    /// Sends the product key, program name and this machine's fingerprint to the service. The
    /// response is applied only if its signature verifies, and RefreshLicense still runs
    /// CheckLicense on it. True therefore means the response had a valid signature, not that
    /// licenseData was set.
    /// </summary>
    public bool Register(string productKey)
    {
      bool registration = false;
      MachineFingerprint fingerprint = GetCurrentMachineFingerprint();
      string response = eUslugiProxy.RegisterProgram(productKey, LicenseManager.ProgramNameViewer,
        fingerprint.HardwareId, fingerprint.MachineName);
      if (response != null)
      {
        XmlDocument responseDocument = new XmlDocument();
        responseDocument.LoadXml(response);
        if (VerifySignature(responseDocument))
        {
          RefreshLicense(responseDocument);
          registration = true;
        }
      }
      return registration;
    }

    /// <summary>
    /// Requires licenseDoc to be set, since its OuterXml is sent. A null response clears licenseDoc
    /// and counts as a change. An identical response counts as no change. A different response goes
    /// to RefreshLicense, or null is passed instead when its signature fails, which drops the
    /// license.
    /// </summary>
    public bool UpdateLicense()
    {
      bool upgrade = false;

      string response = eUslugiProxy.UpdateLicence(licenseDoc.OuterXml);
      if (response == null)
      {
        licenseDoc = null;
        upgrade = true;
      }
      else
      {
        XmlDocument responseDocument = new XmlDocument();
        responseDocument.LoadXml(response);
        if (responseDocument.OuterXml != licenseDoc.OuterXml)
        {
          if (!VerifySignature(responseDocument))
          {
            responseDocument = null;
          }
          RefreshLicense(responseDocument);
          upgrade = true;
        }
      }
      return upgrade;
    }

    /// <summary>
    /// An empty HardwareId in the license accepts any machine; otherwise it must equal the
    /// fingerprint computed now. The program name must match the viewer name exactly.
    /// </summary>
    public bool CheckLicense(XmlDocument licenseXml)
    {
      bool valid = false;

      if (licenseXml != null && VerifySignature(licenseXml))
      {
        RegistrationData data = GetRegistrationData(licenseXml);
        MachineFingerprint fingerprint = LicenseManager.GetCurrentMachineFingerprint();

        bool hardwareIdOK = String.IsNullOrEmpty(data.MachineFingerprint.HardwareId) || fingerprint.HardwareId == data.MachineFingerprint.HardwareId;
        bool programNameOK = LicenseManager.ProgramNameViewer == data.ProgramName;

        valid = hardwareIdOK && programNameOK;
      }

      return valid;
    }

    #endregion

    /// <summary>
    /// Reads the first Win32_BaseBoard instance through WMI and joins its present Manufacturer,
    /// PartNumber, Product, SerialNumber and Version values as name=value; pairs. It then hashes
    /// the UTF-8 text with SHA-1 and Base64-encodes the 20-byte digest into a 28-character
    /// HardwareId. Missing properties are left out, and if no board is found the empty text is
    /// still hashed.
    /// </summary>
    public static MachineFingerprint GetCurrentMachineFingerprint()
    {
      MachineFingerprint fingerprint = new MachineFingerprint();
      fingerprint.MachineName = System.Windows.Forms.SystemInformation.ComputerName;
      StringBuilder sb = new StringBuilder();

      ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
      ManagementObject managementObject = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
      if (managementObject != null && managementObject.Properties != null)
      {
        PropertyData property = managementObject.Properties["Manufacturer"];
        if (property != null && property.Value != null)
          sb.Append("Manufacturer=").Append(property.Value.ToString()).Append(';');
        property = managementObject.Properties["PartNumber"];
        if (property != null && property.Value != null)
          sb.Append("PartNumber=").Append(property.Value.ToString()).Append(';');
        property = managementObject.Properties["Product"];
        if (property != null && property.Value != null)
          sb.Append("Product=").Append(property.Value.ToString()).Append(';');
        property = managementObject.Properties["SerialNumber"];
        if (property != null && property.Value != null)
          sb.Append("SerialNumber=").Append(property.Value.ToString()).Append(';');
        property = managementObject.Properties["Version"];
        if (property != null && property.Value != null)
          sb.Append("Version=").Append(property.Value.ToString()).Append(';');
      }

      string source = sb.ToString();
      byte[] bytes = UTF8Encoding.UTF8.GetBytes(source);
      SHA1Managed sha1 = new SHA1Managed();
      string result = Convert.ToBase64String(sha1.ComputeHash(bytes));
      fingerprint.HardwareId = result;

      return fingerprint;
    }

    /// <summary>
    /// Only the first element named Signature anywhere in the document is checked. If there is
    /// none, LoadXml throws; that error and any other failure is logged and gives false.
    /// </summary>
    private bool VerifySignature(XmlDocument doc)
    {
      bool result = false;
      try
      {
        RSACryptoServiceProvider cryptoProvider = new RSACryptoServiceProvider();
        cryptoProvider.FromXmlString(LicenseManager.XmlSignaturePublicKey);

        SignedXml sxml = new SignedXml(doc);

        XmlNodeList nl = doc.GetElementsByTagName("Signature");
        sxml.LoadXml((XmlElement)nl[0]);

        // A valid signature is not enough on its own: CoversWholeDocument also requires a
        // reference to the whole document, so a signature over only part of it is rejected.
        result = sxml.CheckSignature(cryptoProvider) && CoversWholeDocument(sxml, doc);
      }
      catch (Exception ex)
      {
        logger.LogException(ex, "Cannot verify signature");
      }
      return result;
    }

    /// <summary>
    /// Accepts a reference whose URI is empty or #xpointer(/), which both denote the whole
    /// document. It also accepts a #id reference whose target is the root element. References with
    /// a null URI are skipped. Example: Uri "#lic" passes only if the element with id lic is
    /// doc.DocumentElement itself.
    /// </summary>
    private static bool CoversWholeDocument(SignedXml sxml, XmlDocument doc)
    {
      foreach (Reference reference in sxml.SignedInfo.References)
      {
        string uri = reference.Uri;
        if (uri == null)
          continue;
        if (uri.Length == 0 || uri == "#xpointer(/)")
          return true;
        if (uri.StartsWith("#", StringComparison.Ordinal) &&
          object.ReferenceEquals(sxml.GetIdElement(doc, uri.Substring(1)), doc.DocumentElement))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Firma, Program and IdKth are required. A missing node or a non-integer IdKth throws, is
    /// logged and leaves the result null. NrLicencji falls back to 0 when it is absent or cannot be
    /// parsed.
    /// </summary>
    private RegistrationData GetRegistrationData(XmlDocument doc)
    {
      RegistrationData data = null;

      try
      {
        string companyName = doc.SelectSingleNode("//Firma").InnerText;
        string programName = doc.SelectSingleNode("//Program").InnerText;
        int companyId = int.Parse(doc.SelectSingleNode("//IdKth").InnerText);
        int licenseId = 0;
        XmlNode nodeLicenseId = doc.SelectSingleNode("//NrLicencji");
        if (nodeLicenseId != null)
          int.TryParse(nodeLicenseId.InnerText, out licenseId);

        List<string> formTypes = new List<string>();
        List<DateFromDateTo> jpkPeriods = new List<DateFromDateTo>();
        List<DateFromDateTo> etwPeriods = new List<DateFromDateTo>();
        List<DateFromDateTo> krsPeriods = new List<DateFromDateTo>();

        XmlNode nodeKrsPeriods = doc.SelectSingleNode("//KRSOkresy");
        if (nodeKrsPeriods != null)
        {
          // Each KRSOkresy child needs DataOd and DataDo attributes, parsed with invariant
          // culture. A child that fails to parse is skipped without affecting the others.
          foreach (XmlNode node in nodeKrsPeriods.ChildNodes)
          {
            try
            {
              DateTime from = DateTime.Parse(node.Attributes["DataOd"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
              DateTime to = DateTime.Parse(node.Attributes["DataDo"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
              krsPeriods.Add(new DateFromDateTo(from, to));
            }
            catch
            {
            }
          }
        }

        // The form type, JPK and ETw lists stay empty, so only KRS periods reach the licensee.
        data = new RegistrationData(companyName, programName, companyId, licenseId, formTypes.ToArray(), jpkPeriods.ToArray(), krsPeriods.ToArray(), etwPeriods.ToArray());
        data.MachineFingerprint = new MachineFingerprint();
        XmlNode nodeHardwareId = doc.SelectSingleNode("//HardwareId");
        if (nodeHardwareId != null)
          data.MachineFingerprint.HardwareId = nodeHardwareId.InnerText;
        XmlNode nodeMachineName = doc.SelectSingleNode("//MachineName");
        if (nodeMachineName != null)
          data.MachineFingerprint.MachineName = nodeMachineName.InnerText;
        // Unlike NrLicencji, an unparsable LiczbaStanowisk throws and discards the whole result.
        XmlNode nodeWorkstationCount = doc.SelectSingleNode("//LiczbaStanowisk");
        if (nodeWorkstationCount != null)
          data.WorkstationCount = int.Parse(nodeWorkstationCount.InnerText, System.Globalization.CultureInfo.InvariantCulture);
      }
      catch (Exception ex)
      {
        logger.LogException(ex, "Invalid license file");
      }
      return data;
    }

    /// <summary>
    /// Returns the later of two optional dates, with missing values replaced by the default before
    /// comparing. Example: (null, today, today) gives today; (tomorrow, today, today) gives
    /// tomorrow.
    /// </summary>
    private DateTime MaxData(DateTime? data1, DateTime? data2, DateTime dataDomyslna)
    {
      return data1.GetValueOrDefault(dataDomyslna) > data2.GetValueOrDefault(dataDomyslna)
        ? data1.GetValueOrDefault(dataDomyslna)
        : data2.GetValueOrDefault(dataDomyslna);
    }

    #region ILicenseManager Members

    /// <summary>
    /// ETw documents are never licensed here, whatever the arguments are.
    /// </summary>
    public bool IsETwDocumentLicensed(string statementCode, DateTime dateFrom, DateTime dateTo, DateTime dateCreated)
    {
        return false;
    }

    public bool IsETwDocumentLicensed(string statementCode, DateTime dateFrom, DateTime dateTo, DateTime dateCreated, Licensee licensee)
    {
        return false;
    }

    #endregion
  }

  /// <summary>
  /// Holds the machine name and the hashed board identity. Only HardwareId is compared in
  /// CheckLicense.
  /// </summary>
  internal class MachineFingerprint
  {
    public string MachineName { get; set; }

    public string HardwareId { get; set; }
  }

  /// <summary>
  /// Licensee extended with the machine fingerprint read from the license, which CheckLicense uses
  /// to bind the license to hardware.
  /// </summary>
  internal class RegistrationData : Licensee
  {
    public RegistrationData(string companyName, string programName, int companyId, int licenseId, string[] licensedFormTypes, DateFromDateTo[] licensedJpkPeriods, DateFromDateTo[] licensedKrsPeriods, DateFromDateTo[] licensedETwPeriods)
      : base(companyName, programName, companyId, licenseId, licensedFormTypes, licensedJpkPeriods, licensedKrsPeriods, licensedETwPeriods)
    {
    }

    public MachineFingerprint MachineFingerprint
    {
      get; set;
    }
  }
}
