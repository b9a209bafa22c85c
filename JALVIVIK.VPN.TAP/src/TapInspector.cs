/*
 * Builds a list of TAP-Windows network adapters and answers version and activity checks on them.
 * It first queries WMI Win32_NetworkAdapter, and if that throws it lists .NET network interfaces
 * instead. Both listings fill one shared list, which is cleared at the start of each listing and
 * exposed through Adapter. WMI entries carry the management object, PnP device id and a driver
 * version read from the registry. .NET entries leave those empty or null, so callers must handle
 * an empty version and hardware id. CheckTapVersion and IsAdapterActive only read the fields of
 * the adapter or strings they are given.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;

namespace JALVIVIK.VPN.TAP
{
  public class TapInspector
  {
    private ILog log = LogManager.GetLogger(typeof (TapInspector));
    private List<TapAdapter> currentAdapter = new List<TapAdapter>();

    /// <summary>
    /// Returns the same list instance every time, so a caller holding it sees its contents replaced
    /// by each later listing.
    /// </summary>
    public List<TapAdapter> Adapter
    {
      get
      {
        return this.currentAdapter;
      }
    }

    /// <summary>
    /// The .NET listing is used only when the WMI query throws; it fills fewer fields.
    /// </summary>
    public void UpdateAdapter()
    {
      if (this.UpdateAdapterWithWMI())
        return;
      this.UpdateAdapterWithNet();
    }

    public bool UpdateAdapterWithWMI()
    {
      this.log.Info("Updating adapter list with WMI ...");
      // Clearing first makes each listing replace the previous one. If the query throws partway,
      // the .NET fallback clears the partial list again.
      this.currentAdapter.Clear();
      try
      {
        ManagementScope scope = new ManagementScope("\\\\.\\ROOT\\cimv2");
        // The LIKE filter is broad; the Contains check below keeps only "TAP-Win" adapters.
        foreach (ManagementObject managementObject in new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Description LIKE '%TAP-%'")).Get())
        {
          this.log.InfoFormat("Found adapter: {0}", managementObject["Description"].ToString());
          if (managementObject["Description"].ToString().Contains("TAP-Win"))
          {
            // The PnP device id serves both as the hardware id that removal passes to ddinst and
            // as the Enum subkey for the version lookup.
            string netEnum = managementObject["PNPDeviceID"].ToString();
            string version = "";
            // A null property makes ToString throw, which ends the whole WMI listing and makes
            // UpdateAdapter use the .NET listing.
            string name = managementObject["Name"].ToString();
            // Looks up the matching .NET interface by connection name; this is null when no
            // interface has that name.
            NetworkInterface networkInterface = this.GetNetworkInterface(managementObject["NetConnectionID"].ToString());
            this.GetVersion(netEnum, out version);
            TapAdapter tapAdapter = new TapAdapter();
            tapAdapter.NetworkInterface = networkInterface;
            tapAdapter.Version = version;
            tapAdapter.Name = name;
            tapAdapter.Description = managementObject["Description"].ToString();
            tapAdapter.NetConnectionID = managementObject["NetConnectionID"].ToString();
            tapAdapter.NetConnectionStatus = Convert.ToInt32(managementObject["NetConnectionStatus"].ToString());
            tapAdapter.ManagementObject = managementObject;
            tapAdapter.HardwareID = netEnum;
            this.log.InfoFormat("Adding adapter: {0} to list.", tapAdapter.NetConnectionID);
            this.currentAdapter.Add(tapAdapter);
          }
        }
      }
      catch (Exception ex)
      {
        this.log.Error("Error while getting adapter infos with WMI: " + ex.Message);
        return false;
      }
      return true;
    }

    public bool UpdateAdapterWithNet()
    {
      this.log.Info("Updating adapter list with .net ...");
      this.currentAdapter.Clear();
      try
      {
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (networkInterface.Description.Contains("TAP-Win"))
          {
            TapAdapter tapAdapter = new TapAdapter();
            // Fields only WMI supplies are left empty or null. These adapters therefore cannot be
            // enabled through WMI or removed, and their empty version passes CheckTapVersion.
            tapAdapter.NetworkInterface = null;
            tapAdapter.Version = "";
            tapAdapter.Name = "";
            tapAdapter.Description = networkInterface.Description;
            tapAdapter.NetConnectionID = networkInterface.Name;
            // Fixed at 7 because .NET gives no WMI status; any non-zero value counts as active.
            tapAdapter.NetConnectionStatus = 7;
            tapAdapter.ManagementObject = null;
            tapAdapter.HardwareID = "";
            this.log.InfoFormat("Adding adapter: {0} to list.", tapAdapter.NetConnectionID);
            this.currentAdapter.Add(tapAdapter);
          }
        }
      }
      catch (Exception ex)
      {
        this.log.Error("Error while getting adapter infos with .net: " + ex.Message);
        return false;
      }
      return true;
    }

    protected NetworkInterface GetNetworkInterface(string name)
    {
      foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
      {
        // Exact, case-sensitive name match, and the first match wins.
        if (networkInterface.Name == name)
          return networkInterface;
      }
      return null;
    }

    /// <summary>
    /// Follows the device's Enum "Driver" value to its Class key to read DriverVersion; a missing
    /// value leaves version empty.
    /// </summary>
    private bool GetVersion(string netEnum, out string version)
    {
      version = "";
      try
      {
        string driver = (string) Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Enum\\" + netEnum, "Driver", "");
        // A non-string registry value makes a cast throw, which returns false with version left
        // empty.
        version = (string) Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\" + driver, "DriverVersion", "");
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }

    public bool IsAdapterActive(TapAdapter adapter)
    {
      // Only status 0 counts as inactive.
      if (adapter.NetConnectionStatus == 0)
        return false;
      return true;
    }

    public bool CheckTapVersion(string tapVersion, string minTapVersion)
    {
      // An empty version, from the .NET listing or a failed registry read, passes the check.
      if (tapVersion == "")
      {
        this.log.Info("Can't find tap version... ok");
        return true;
      }
      // A version string that can't be parsed throws here.
      int comparison = new Version(tapVersion).CompareTo(new Version(minTapVersion));
      if (comparison > 0)
        return true;
      if (comparison < 0)
        return false;
      return true;
    }
  }
}
