// Replaces the eDeklaracje libraries (Common, Entities, DataAccess.Contracts, eUslugiProxy), which can't be
// had: only the members that jalreRel calls. EUslugiProxy stands in for the registration and licence server.
using System;
using System.Xml;

namespace eDeklaracje.Common
{
  public interface IApplicationController
  {
    T GetPresenter<T>() where T : class;
  }

  public interface IExceptionLogger
  {
    void LogException(Exception ex);

    void LogException(Exception ex, string message);
  }

  public interface ILicenseManager
  {
    bool IsSfViewerLicenseValid();

    bool Register(string productKey);
  }

  public interface IProgressReporter
  {
  }

  public enum MessageType
  {
    Information,
    Error
  }
}

namespace eDeklaracje.Entities
{
  public enum Folder
  {
    Roboczy,
    RoboczyZPodpisem
  }

  public class FinancialStatement
  {
    public XmlDocument XmlFile { get; set; }

    public XmlDocument SignedXmlFile { get; set; }

    public FinancialStatementSignature[] Signatures { get; set; }

    public Folder Folder { get; set; }
  }

  public class FinancialStatementSignature
  {
    /// <summary>
    /// Subject of the signing certificate.
    /// </summary>
    public string Signer { get; set; }

    public DateTime SigningTime { get; set; }
  }

  public class DateFromDateTo
  {
    public DateFromDateTo(DateTime dateFrom, DateTime dateTo)
    {
      DateFrom = dateFrom;
      DateTo = dateTo;
    }

    public DateTime DateFrom { get; private set; }

    public DateTime DateTo { get; private set; }
  }

  /// <summary>
  /// Only the program name and the KRS (financial statement) periods are kept: nothing reads the other grants.
  /// </summary>
  public class Licensee
  {
    public Licensee(string companyName, string programName, int companyId, int licenseId, string[] licensedFormTypes, DateFromDateTo[] licensedJpkPeriods, DateFromDateTo[] licensedKrsPeriods, DateFromDateTo[] licensedETwPeriods)
    {
      ProgramName = programName;
      LicensedFinancialStatementPeriods = licensedKrsPeriods;
    }

    public string ProgramName { get; private set; }

    public DateFromDateTo[] LicensedFinancialStatementPeriods { get; private set; }

    public int WorkstationCount { get; set; }
  }

  public class TaxPayer
  {
  }

  public class FinancialStatementSummary
  {
  }
}

namespace eDeklaracje.DataAccess.Contracts
{
  using eDeklaracje.Entities;

  public interface IFinancialStatementRepository
  {
    FinancialStatement GetFinancialStatementById(int id);

    void AddFinancialStatementSignature(FinancialStatement statement, FinancialStatementSignature signature);
  }
}

namespace eDeklaracje.eUslugiProxy
{
  public interface IEUslugiProxy
  {
    string RegisterProgram(string productKey, string programName, string hardwareId, string machineName);

    string UpdateLicence(string licence);
  }

  /// <summary>
  /// Stand-in for the registration and licence server, which can't be reached: it refuses every request.
  /// </summary>
  public class EUslugiProxy : IEUslugiProxy
  {
    public string RegisterProgram(string productKey, string programName, string hardwareId, string machineName)
    {
      return null;
    }

    public string UpdateLicence(string licence)
    {
      return null;
    }
  }
}
