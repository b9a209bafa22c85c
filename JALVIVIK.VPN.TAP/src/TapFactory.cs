/*
 * Changes TAP adapters by launching external tools and by calling WMI. The constructor picks a
 * registry key, a driver-install executable and an INF to match the process bitness and the
 * Windows version. Install, Update and Remove read the install directory from that key on every
 * call and run a tool found there. Rename and enable try WMI through the adapter's
 * ManagementObject first and fall back to netsh, except when IsWinXP holds, where only netsh is
 * used. The tool-launching methods wait for the child process, treat exit code 0 as success, and
 * turn start failures and caught exceptions into a logged false.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

namespace JALVIVIK.VPN.TAP
{
  public class TapFactory
  {
    private ILog log = LogManager.GetLogger(typeof (TapFactory));
    private const string OVPN_REG_KEY_32 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\velretro\\OpenVPN";
    private const string OVPN_REG_KEY_WOW64 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\velretro\\OpenVPN";
    private const string NDIS5_X86 = "drivers\\ndis5\\x86\\OemWin2k.inf";
    private const string NDIS5_X64 = "drivers\\ndis5\\x64\\OemWin2k.inf";
    private const string NDIS6_X86 = "drivers\\ndis6\\x86\\OemVista.inf";
    private const string NDIS6_X64 = "drivers\\ndis6\\x64\\OemVista.inf";
    private const string DDINST_X64 = "ddinstx64.exe";
    private const string DDINST_X86 = "ddinst.exe";
    /// <summary>
    /// Registry key whose Path value gives the install directory; it is chosen once in the
    /// constructor and read again by Install, Update and Remove.
    /// </summary>
    private string openVpnRegKey;
    /// <summary>
    /// Executable name relative to the install directory, matched to the process bitness.
    /// </summary>
    private string ddinst = "";
    /// <summary>
    /// INF path relative to the install directory, which Update passes to the ddinst tool.
    /// </summary>
    private string tapDriverInf = "";

    public TapFactory()
    {
      // An 8-byte pointer means a 64-bit process; the Wow6432Node key is tried first, and the
      // plain key is used when it has no Path value.
      if (IntPtr.Size == 8)
      {
        this.openVpnRegKey = TapFactory.OVPN_REG_KEY_WOW64;
        if ((string) Registry.GetValue(this.openVpnRegKey, "Path", null) == null)
          this.openVpnRegKey = TapFactory.OVPN_REG_KEY_32;
        this.ddinst = TapFactory.DDINST_X64;
        // Windows 5.1 and 5.2 get the NDIS 5 INF; every other version, including 5.0 and 6.x, gets
        // the NDIS 6 one.
        if (this.IsWinXP())
          this.tapDriverInf = TapFactory.NDIS5_X64;
        else
          this.tapDriverInf = TapFactory.NDIS6_X64;
      }
      else
      {
        this.openVpnRegKey = TapFactory.OVPN_REG_KEY_32;
        this.ddinst = TapFactory.DDINST_X86;
        if (this.IsWinXP())
          this.tapDriverInf = TapFactory.NDIS5_X86;
        else
          this.tapDriverInf = TapFactory.NDIS6_X86;
      }
    }

    /// <summary>
    /// When IsWinXP holds, only netsh is tried; otherwise the || runs netsh only when the WMI
    /// rename returns false.
    /// </summary>
    public bool RenameAdapter(TapAdapter adapter, string newName)
    {
      if (this.IsWinXP())
        return this.RenameAdapterByNetsh(adapter, newName);
      return this.RenameAdapterByWMI(adapter, newName) || this.RenameAdapterByNetsh(adapter, newName);
    }

    public bool RenameAdapterByWMI(TapAdapter adapter, string newName)
    {
      this.log.InfoFormat("Renaming TAP adapter {0} to {1} using wmi...", adapter.NetConnectionID, newName);
      try
      {
        if (adapter.ManagementObject != null)
        {
          // Privileges are enabled on the scope before the write, and Put commits the changed
          // NetConnectionID; a null result from Put counts as failure.
          adapter.ManagementObject.Scope.Options.EnablePrivileges = true;
          adapter.ManagementObject.SetPropertyValue("NetConnectionID", newName);
          if (adapter.ManagementObject.Put() == null)
          {
            this.log.Error("WMI put failed!");
            return false;
          }
          this.log.Error("Rename ok!");
          return true;
        }
        this.log.Error("Missing management object! Rename failed!");
        return false;
      }
      catch (Exception ex)
      {
        this.log.ErrorFormat("Rename failed: {0}", ex.Message);
        return false;
      }
    }

    public bool RenameAdapterByNetsh(TapAdapter adapter, string newName)
    {
      this.log.InfoFormat("Renaming TAP adapter {0} to {1} using netsh...", adapter.NetConnectionID, newName);
      bool flag = false;
      // Both names pass through StripQuotes, so an embedded double quote cannot end a quoted netsh
      // argument early; for example, a"b becomes ab.
      string arguments = "interface set interface name=\"" + TapFactory.StripQuotes(adapter.NetConnectionID) + "\" newname=\"" + TapFactory.StripQuotes(newName) + "\"";
      ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments);
      using Process process = new Process();
      process.StartInfo = startInfo;
      this.log.InfoFormat("netsh cmd: {0}", arguments);
      // On major version 6 and later the runas verb asks for elevation; earlier systems start
      // netsh without it.
      if (Environment.OSVersion.Version.Major >= 6)
        process.StartInfo.Verb = "runas";
      try
      {
        flag = process.Start();
        if (flag)
        {
          // Blocks until netsh ends; exit code 0 is the only value treated as success.
          process.WaitForExit();
          flag = process.ExitCode == 0;
          this.log.InfoFormat("netsh exit code: {0}", flag);
        }
        else
        {
          this.log.Info("netsh start failed");
          return false;
        }
      }
      catch (Exception ex)
      {
        this.log.ErrorFormat("Rename failed: {0}", ex.Message);
        return false;
      }
      return flag;
    }

    public bool Install()
    {
      this.log.InfoFormat("Installing new tap adapter...");
      bool flag = false;
      using Process process = new Process();
      // The directory is read on every call and not cached; a missing Path value skips the launch
      // and leaves flag false, so the method returns false.
      string openVpnPath = (string) Registry.GetValue(this.openVpnRegKey, "Path", null);
      if (openVpnPath != null)
      {
        // The file name is built by plain concatenation, so the Path value must end in a separator
        // for insttap.exe to resolve inside that directory.
        string fileName = openVpnPath + "insttap.exe";
        process.StartInfo.FileName = fileName;
        process.StartInfo.Arguments = "add";
        process.StartInfo.CreateNoWindow = true;
        // Shell execute is what lets the runas verb below request elevation.
        process.StartInfo.UseShellExecute = true;
        if (Environment.OSVersion.Version.Major >= 6)
          process.StartInfo.Verb = "runas";
        try
        {
          flag = process.Start();
          if (flag)
          {
            process.WaitForExit();
            flag = process.ExitCode == 0;
            this.log.InfoFormat("insttap exit code: {0}", flag);
          }
          else
          {
            this.log.Error("Failed to start insttap");
            return false;
          }
        }
        catch (Exception ex)
        {
          this.log.ErrorFormat("Install failed: {0}", ex.Message);
          return false;
        }
      }
      this.log.Info("Installing TAP adapter ok...");
      return flag;
    }

    public bool Update()
    {
      bool flag = false;
      this.log.InfoFormat("Updating tap adapter...");
      using Process process = new Process();
      string openVpnPath = (string) Registry.GetValue(this.openVpnRegKey, "Path", null);
      if (openVpnPath != null)
      {
        process.StartInfo.FileName = openVpnPath + this.ddinst;
        // The INF path is also built by concatenation; for example, a 64-bit process on 6.x passes
        // update "<dir>drivers\ndis6\x64\OemVista.inf" tap0901.
        process.StartInfo.Arguments = string.Format("update \"{0}\" tap0901", openVpnPath + this.tapDriverInf);
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = true;
        if (Environment.OSVersion.Version.Major >= 6)
          process.StartInfo.Verb = "runas";
        this.log.InfoFormat("ddinst path: {0}", process.StartInfo.FileName);
        this.log.InfoFormat("ddinst args: {0}", process.StartInfo.Arguments);
        try
        {
          flag = process.Start();
          if (flag)
          {
            process.WaitForExit();
            flag = process.ExitCode == 0;
            this.log.InfoFormat("ddinst exit code: {0}", flag);
          }
          else
          {
            this.log.Error("Failed to start ddinst");
            return false;
          }
        }
        catch (Exception ex)
        {
          this.log.ErrorFormat("Update failed: {0}", ex.Message);
          return false;
        }
      }
      this.log.Info("Update ok...");
      return flag;
    }

    public bool Remove(TapAdapter adapter)
    {
      bool flag = false;
      this.log.InfoFormat("Removing tap adapter...");
      // An empty hardware id returns false before any registry read or process launch, because the
      // remove argument is built from it.
      if (adapter.HardwareID == "")
      {
        this.log.Info("No hardware id found!");
        return false;
      }
      using Process process = new Process();
      string openVpnPath = (string) Registry.GetValue(this.openVpnRegKey, "Path", null);
      if (openVpnPath != null)
      {
        process.StartInfo.FileName = openVpnPath + this.ddinst;
        process.StartInfo.Arguments = string.Format("/remove @{0}", adapter.HardwareID);
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = true;
        if (Environment.OSVersion.Version.Major >= 6)
          process.StartInfo.Verb = "runas";
        this.log.InfoFormat("ddinst path: {0}", process.StartInfo.FileName);
        this.log.InfoFormat("ddinst args: {0}", process.StartInfo.Arguments);
        try
        {
          flag = process.Start();
          if (flag)
          {
            process.WaitForExit();
            flag = process.ExitCode == 0;
            this.log.InfoFormat("ddinst exit code: {0}", flag);
          }
          else
          {
            this.log.Error("Failed to start ddinst");
            return false;
          }
        }
        catch (Exception ex)
        {
          this.log.ErrorFormat("Remove failed: {0}", ex.Message);
          return false;
        }
      }
      this.log.Info("Remove TAP adapter ok...");
      return flag;
    }

    /// <summary>
    /// Uses the same dispatch as RenameAdapter: netsh alone when IsWinXP holds, otherwise WMI with
    /// netsh as the fallback.
    /// </summary>
    public bool EnableTapAdapter(TapAdapter adapter)
    {
      if (this.IsWinXP())
        return this.EnableTapAdapterByNetsh(adapter);
      return this.EnableTapAdapterByWMI(adapter) || this.EnableTapAdapterByNetsh(adapter);
    }

    /// <summary>
    /// Needs the ManagementObject from a WMI listing; adapters from the .NET fallback have none and
    /// fail here. Enable returns 0 on success.
    /// </summary>
    public bool EnableTapAdapterByWMI(TapAdapter adapter)
    {
      this.log.InfoFormat("Enabling TAP adapter {0} using wmi...", adapter.NetConnectionID);
      // The null test comes first, so InvokeMethod is never reached without a ManagementObject;
      // the returned value is converted to uint and compared with 0.
      if (adapter.ManagementObject == null || Convert.ToUInt32(adapter.ManagementObject.InvokeMethod("enable", null)) != 0U)
      {
        this.log.Info("Enabling TAP adapter failed...");
        return false;
      }
      this.log.Info("Enabling TAP adapter ok...");
      return true;
    }

    public bool EnableTapAdapterByNetsh(TapAdapter adapter)
    {
      bool flag = false;
      this.log.InfoFormat("Enabling TAP adapter {0} using netsh...", adapter.NetConnectionID);
      // Unlike the rename command, this uses the positional interface name followed by enable, and
      // the name is also stripped of quotes.
      string arguments = "interface set interface \"" + TapFactory.StripQuotes(adapter.NetConnectionID) + "\" enable";
      ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments);
      using Process process = new Process();
      process.StartInfo = startInfo;
      if (Environment.OSVersion.Version.Major >= 6)
        process.StartInfo.Verb = "runas";
      this.log.InfoFormat("netsh cmd: {0}", arguments);
      try
      {
        flag = process.Start();
        if (flag)
        {
          process.WaitForExit();
          flag = process.ExitCode == 0;
          this.log.InfoFormat("netsh exit code: {0}", flag);
        }
        else
        {
          this.log.ErrorFormat("Enable failed");
          return false;
        }
      }
      catch (Exception ex)
      {
        this.log.ErrorFormat("Enable failed: {0}", ex.Message);
        return false;
      }
      this.log.Info("Enabling TAP adapter ok...");
      return flag;
    }

    /// <summary>
    /// Returns an empty string for null and otherwise removes every double quote; all other
    /// characters are kept.
    /// </summary>
    private static string StripQuotes(string value)
    {
      if (value == null)
        return "";
      return value.Replace("\"", "");
    }

    /// <summary>
    /// True only on NT with major version 5 and minor 1 or more: 5.1 and 5.2 give true, while 5.0,
    /// 6.x and 10.0 give false.
    /// </summary>
    private bool IsWinXP()
    {
      OperatingSystem osVersion = Environment.OSVersion;
      if (osVersion.Platform == PlatformID.Win32NT && osVersion.Version.Major == 5)
        return osVersion.Version.Minor >= 1;
      return false;
    }
  }
}
