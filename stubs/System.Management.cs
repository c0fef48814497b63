// Stand-in for WMI (System.Management), which Mono does not implement: the one query that LicenseManager
// makes, Win32_BaseBoard, answered from Linux's /sys/class/dmi/id.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
  public class ManagementObjectSearcher
  {
    private const string DmiFolder = "/sys/class/dmi/id";

    private static readonly string[,] BoardFiles =
    {
      { "Manufacturer", "board_vendor" }, { "Product", "board_name" }, { "SerialNumber", "board_serial" }, { "Version", "board_version" }
    };

    /// <summary>
    /// The query is not parsed: the only one made asks for Win32_BaseBoard.
    /// </summary>
    public ManagementObjectSearcher(string query)
    {
    }

    /// <summary>
    /// The one board, or nothing where the folder is missing; a file that can't be read leaves its property null.
    /// </summary>
    public ManagementObject[] Get()
    {
      if (!Directory.Exists(DmiFolder))
        return new ManagementObject[0];

      ManagementObject board = new ManagementObject();
      for (int i = 0; i < BoardFiles.GetLength(0); i++)
      {
        PropertyData property = new PropertyData();
        try
        {
          property.Value = File.ReadAllText(Path.Combine(DmiFolder, BoardFiles[i, 1])).Trim();
        }
        catch (Exception)
        {
        }
        board.Properties.Add(BoardFiles[i, 0], property);
      }
      return new[] { board };
    }
  }

  public class ManagementObject
  {
    private readonly PropertyDataCollection properties = new PropertyDataCollection();

    public PropertyDataCollection Properties
    {
      get { return properties; }
    }
  }

  /// <summary>
  /// A property that the board does not have gives null.
  /// </summary>
  public class PropertyDataCollection : Dictionary<string, PropertyData>
  {
    public new PropertyData this[string name]
    {
      get
      {
        PropertyData property;
        TryGetValue(name, out property);
        return property;
      }
    }
  }

  public class PropertyData
  {
    public object Value { get; set; }
  }
}
