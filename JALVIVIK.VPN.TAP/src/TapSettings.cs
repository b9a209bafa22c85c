/*
 * Reads and writes the TAP adapter names and the minimum TAP driver version under an AWCP Client
 * key in HKEY_LOCAL_MACHINE. When a value is missing or the read throws, it falls back to fixed
 * defaults. Each accessor calls InitRegKey first, so the key path is picked again from process
 * bitness on every access.
 */
using log4net;
using System;
using Microsoft.Win32;

namespace JALVIVIK.VPN.TAP
{
  public static class TapSettings
  {
    private static ILog log = LogManager.GetLogger(typeof (TapSettings));
    /// <summary>
    /// On a 64-bit process this starts at the Wow6432Node key, and each getter resets it through
    /// InitRegKey.
    /// </summary>
    private static string awcpRegKey = TapSettings.AWCP_REG_KEY_WOW64;
    private const string AWCP_REG_KEY_32 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\AWCP\\Client";
    private const string AWCP_REG_KEY_WOW64 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\AWCP\\Client";

    public static void InitRegKey()
    {
      // An 8-byte pointer means a 64-bit process, which must name Wow6432Node itself. A 32-bit
      // process uses the plain path, which Windows redirects to that node on a 64-bit system.
      if (IntPtr.Size == 8)
        TapSettings.awcpRegKey = TapSettings.AWCP_REG_KEY_WOW64;
      else
        TapSettings.awcpRegKey = TapSettings.AWCP_REG_KEY_32;
      TapSettings.log.Info("AWCP REG key is: " + TapSettings.awcpRegKey);
    }

    /// <summary>
    /// "VPN Network" is used when the value or key is missing or reading it throws.
    /// </summary>
    public static string CurrentTapName
    {
      get
      {
        try
        {
          TapSettings.InitRegKey();
          // GetValue returns the default when the key exists without this value, and null when the
          // key itself is missing, so the null check covers the missing key.
          object obj = Registry.GetValue(TapSettings.awcpRegKey, "CurrentTapName", "VPN Network");
          if (obj != null)
            return obj.ToString();
          return "VPN Network";
        }
        catch (Exception ex)
        {
          TapSettings.log.Error("Can't get current tap name from registry " + ex.Message);
          return "VPN Network";
        }
      }
      set
      {
        try
        {
          TapSettings.InitRegKey();
          // SetValue creates the key when it does not exist. A failed write is only logged, so
          // later reads keep returning the previous value or the default.
          Registry.SetValue(TapSettings.awcpRegKey, "CurrentTapName", value);
        }
        catch (Exception ex)
        {
          TapSettings.log.Error("Can't write current tap name to registry: " + ex.Message);
        }
      }
    }

    public static string TapName
    {
      get
      {
        try
        {
          TapSettings.InitRegKey();
          TapSettings.log.Info("TapName " + TapSettings.awcpRegKey);
          object obj = Registry.GetValue(TapSettings.awcpRegKey, "TapName", "VPN Network");
          if (obj != null)
          {
            TapSettings.log.Info("o " + obj.ToString());
            return obj.ToString();
          }
          TapSettings.log.Info("o null ");
          return "VPN Network";
        }
        catch (Exception ex)
        {
          TapSettings.log.Error("Can't get tap name from registry: " + ex.Message);
          return "VPN Network";
        }
      }
    }

    public static string RequiredTapVersion
    {
      get
      {
        try
        {
          TapSettings.InitRegKey();
          // The result is parsed by System.Version in CheckTapVersion, so a stored value that is
          // not a dotted number makes that check throw.
          object obj = Registry.GetValue(TapSettings.awcpRegKey, "RequiredTapVersion", "9.0.0.21");
          if (obj != null)
            return obj.ToString();
          return "9.0.0.21";
        }
        catch (Exception ex)
        {
          TapSettings.log.Error("Can't get required tap version from registry: " + ex.Message);
          return "9.0.0.21";
        }
      }
    }
  }
}
