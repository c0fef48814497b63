/*
 * Backs the financial statement repository with a single XML file. Reads parse that file through
 * the data provider, use the controller to separate out signatures, and build one statement that
 * is cached in the statement field. Writes save the signed XML when present, else the plain XML,
 * to the same file and replace the cache. Id arguments are ignored. SetController must be called
 * before the first read, because reading asks the controller for signatures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using eDeklaracje.DataAccess.Contracts;
using Krs.Model;
using System.Xml;
using System.IO;
using eDeklaracje.Entities;

namespace jalreRel.InterfaceImpl
{
  class FinancialStatementRepository : IFinancialStatementRepository
  {
    private string fileName;
    private IFinancialStatementDataProvider dataProvider;
    private IFinancialStatementController controller;
    private IFinancialStatementConstructor constructor;

    /// <summary>
    /// Cache holding the loaded or last written statement. When it is null, the next read reloads
    /// from the file.
    /// </summary>
    private FinancialStatement statement = null;

    public FinancialStatementRepository(string fileName, IFinancialStatementDataProvider dataProvider, IFinancialStatementConstructor constructor)
    {
      this.fileName = fileName;
      this.dataProvider = dataProvider;
      this.constructor = constructor;
    }

    public void SetController(IFinancialStatementController controller)
    {
      this.controller = controller;
    }

    public void AddFinancialStatement(eDeklaracje.Entities.FinancialStatement statement)
    {
      // With no file name nothing is written and the cache keeps its previous value.
      if (!string.IsNullOrEmpty(this.fileName))
      {
        using (XmlTextWriter writer = new XmlTextWriter(this.fileName, System.Text.Encoding.UTF8))
        {
          // Writes the document without added indentation, so its own whitespace is kept as it is.
          writer.Formatting = Formatting.None;

          // The signed document wins over XmlFile, so signatures stay on disk whenever the
          // statement carries them.
          if (statement.SignedXmlFile != null)
          {
            statement.SignedXmlFile.Save(writer);
          }

          else
          {
            statement.XmlFile.Save(writer);
          }
        }
        this.statement = statement;
      }
    }

    public eDeklaracje.Entities.FinancialStatement GetFinancialStatementById(int id)
    {
      if (statement == null)
      {
        Krs.Forms.IFinancialStatementForm statementForm = dataProvider.GetFinancialStatementData(this.fileName);

        XmlDocument xml = statementForm.Document;
        XmlDocument signedXmlDoc = null;
        XmlDocument unsignedXmlDoc = null;
        // When the raw file contains signatures, the original is kept as the signed document. A
        // clone stripped of its signatures is then re-parsed, so the statement is built from
        // unsigned content.
        FinancialStatementSignature[] signatures = controller.GetSignaturesInXML(xml);

        if (signatures != null && signatures.Length > 0)
        {
          signedXmlDoc = xml;
          unsignedXmlDoc = (XmlDocument)xml.Clone();
          controller.RemoveAllSignaturesInXML(unsignedXmlDoc);
          // Re-parses under the bare file name, without its directory, taken from FileInfo.Name.
          statementForm = dataProvider.GetFinancialStatementData((new FileInfo(this.fileName)).Name, unsignedXmlDoc);
        }
        else
        {
          unsignedXmlDoc = xml;
        }

        statement = constructor.ConstructFinancialStatement(statementForm);

        statement.Signatures = signatures;
        statement.SignedXmlFile = signedXmlDoc;

        // The folder records whether the loaded file carried signatures: RoboczyZPodpisem if it
        // did, Roboczy if not.
        if (statement.SignedXmlFile != null)
        {
          statement.Folder = Folder.RoboczyZPodpisem;
        }
        else
        {
          statement.Folder = Folder.Roboczy;
        }
      }

      return statement;
    }

    public eDeklaracje.Entities.FinancialStatementSummary GetFinancialStatementSummaryById(int id)
    {
      throw new NotImplementedException();
    }

    public void UpdateFinancialStatement(eDeklaracje.Entities.FinancialStatement statement)
    {
      if (!string.IsNullOrEmpty(this.fileName))
      {
        using (XmlTextWriter writer = new XmlTextWriter(this.fileName, System.Text.Encoding.UTF8))
        {
          writer.Formatting = Formatting.None;

          if (statement.SignedXmlFile != null)
          {
            statement.SignedXmlFile.Save(writer);
          }

          else
          {
            statement.XmlFile.Save(writer);
          }
        }
        this.statement = statement;
      }
    }

    public void DeleteFinancialStatement(int id)
    {
      throw new NotImplementedException();
    }

    #region IFinancialStatementRepository Members

    /// <summary>
    /// Loads the file first when nothing is cached; the id is ignored. A new list is returned, so
    /// changing it does not touch the cached statement's array.
    /// </summary>
    public List<FinancialStatementSignature> GetFinancialStatementSignatures(int financialStatementId)
    {
      List<FinancialStatementSignature> signatures = new List<FinancialStatementSignature>();

      if (statement == null)
      {
        GetFinancialStatementById(0);
      }

      if (statement != null)
      {
        signatures.AddRange(statement.Signatures);
      }

      return signatures;
    }

    /// <summary>
    /// The signature argument is not written on its own; only the statement's XML is saved.
    /// Clearing the cache afterwards makes the next read re-parse the file, so Signatures and
    /// Folder are recomputed from what was written.
    /// </summary>
    public void AddFinancialStatementSignature(eDeklaracje.Entities.FinancialStatement statement, eDeklaracje.Entities.FinancialStatementSignature signature)
    {
      UpdateFinancialStatement(statement);
      this.statement = null;
    }

    public void DeleteFinancialStatementSignature(FinancialStatement statement, int signatureId)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Ignores the given signature and rewrites the file from the cached statement, or from a
    /// freshly loaded one.
    /// </summary>
    public void UpdateFinancialStatementSignature(FinancialStatementSignature signature)
    {
      UpdateFinancialStatement(GetFinancialStatementById(0));
    }

    public void DeleteFinancialStatementSignature(int signatureId)
    {
      throw new NotImplementedException();
    }

    public List<FinancialStatementSummary> GetFinancialStatementsFromFolder(Folder folder, TaxPayer taxPayer)
    {
      throw new NotImplementedException();
    }

    public int GetFinancialStatementCountForTaxPayer(int taxPayerId)
    {
      throw new NotImplementedException();
    }

    public Dictionary<Folder, int> GetFinancialStatementCountInFolders(TaxPayer taxPayer)
    {
      throw new NotImplementedException();
    }

    #endregion
  }
}
