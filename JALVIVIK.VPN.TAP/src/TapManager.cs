/*
 * Works out the state of the TAP adapters and drives repairs. Each public method first refreshes
 * the shared TapInspector, then GetTapStatus classifies its adapter list against the required
 * version and TapSettings.CurrentTapName. CheckAndRepair loops, applying the TapFactory action
 * that matches the status (install, update, rename or enable) and re-checking, until the status is
 * TAP_OK or an action fails. Adapters whose lowercased connection name contains an excluded
 * substring are ignored by the checks, the best-adapter choice and both cleanup methods.
 */
using log4net;
using System;
using System.Linq;

namespace JALVIVIK.VPN.TAP
{
  public class TapManager
  {
    private ILog log = LogManager.GetLogger(typeof (TapInspector));
    private TapInspector inspector = new TapInspector();
    private TapFactory factory = new TapFactory();
    private string minTapVersion = TapSettings.RequiredTapVersion;
    /// <summary>
    /// Matched as lowercase substrings of NetConnectionID: "Azure VPN" becomes "azure vpn", which
    /// contains "azure", so it is skipped.
    /// </summary>
    private string[] excludedTapNames = new string[3]
    {
      "ecatcher",
      "azure",
      "mbdialup"
    };

    public TapStatus Check()
    {
      this.inspector.UpdateAdapter();
      return this.GetTapStatus(this.inspector);
    }

    /// <summary>
    /// Removes an adapter only when the status is TAP_OK, the one case where GetTapStatus sets the
    /// out adapter; any other status leaves everything installed.
    /// </summary>
    public void CleanUp()
    {
      this.inspector.UpdateAdapter();
      TapAdapter adapter;
      if (this.GetTapStatus(this.inspector, out adapter) != TapStatus.TAP_OK || adapter == null)
        return;
      this.factory.Remove(adapter);
    }

    /// <summary>
    /// Removes every non-excluded adapter regardless of version, name or activity; the result of
    /// Remove is not checked.
    /// </summary>
    public void CleanUpAll()
    {
      this.inspector.UpdateAdapter();
      foreach (TapAdapter adapter in this.inspector.Adapter)
      {
        if (!this.excludedTapNames.Any(adapter.NetConnectionID.ToLower().Contains))
          this.factory.Remove(adapter);
      }
    }

    public TapRepairStatus CheckAndRepair()
    {
      this.log.Info("Check and repair tap adapter...");
      // Each pass re-reads the adapters, so the next status reflects the previous repair.
      while (true)
      {
        this.inspector.UpdateAdapter();
        switch (this.GetTapStatus(this.inspector))
        {
          case TapStatus.NO_TAP_FOUND:
            if (!this.factory.Install())
              return TapRepairStatus.TAP_INSTALL_FAILED;
            break;
          case TapStatus.TAP_VERSION_INVALID:
            if (!this.factory.Update())
              return TapRepairStatus.TAP_UPDATE_FAILED;
            break;
          case TapStatus.TAP_NAME_NOT_FOUND:
            // Tries the configured name, then with " #2", then with " #3", and stores the first
            // success in CurrentTapName so the next pass's name check matches; for example, if "X"
            // fails and "X #2" succeeds, CurrentTapName becomes "X #2".
            TapAdapter bestAdapter = this.GetBestAdapter(this.inspector);
            if (!this.factory.RenameAdapter(bestAdapter, TapSettings.TapName))
            {
              if (!this.factory.RenameAdapter(bestAdapter, TapSettings.TapName + " #2"))
              {
                if (!this.factory.RenameAdapter(bestAdapter, TapSettings.TapName + " #3"))
                  return TapRepairStatus.TAP_RENAME_FAILED;
                TapSettings.CurrentTapName = TapSettings.TapName + " #3";
              }
              else
                TapSettings.CurrentTapName = TapSettings.TapName + " #2";
            }
            else
              TapSettings.CurrentTapName = TapSettings.TapName;
            break;
          case TapStatus.TAP_FOUND_BUT_INACTIVE:
            TapAdapter adapter = this.GetBestAdapter(this.inspector);
            if (!this.factory.EnableTapAdapter(adapter))
              return TapRepairStatus.TAP_ACTIVATE_FAILED;
            break;
          case TapStatus.TAP_OK:
            return TapRepairStatus.TAP_OK;
          default:
            continue;
        }
      }
    }

    private TapStatus GetTapStatus(TapInspector inspector)
    {
      TapAdapter adapter;
      return this.GetTapStatus(inspector, out adapter);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one decides: an empty list or only
    /// excluded adapters give NO_TAP_FOUND, no adapter at the required version gives
    /// TAP_VERSION_INVALID, and then the name, version and activity of the named adapter are
    /// tested.
    /// </summary>
    private TapStatus GetTapStatus(TapInspector inspector, out TapAdapter adapter)
    {
      this.log.Info("Check tap adapter...");
      bool validAdapterFound = false;
      bool validVersionFound = false;
      adapter = null;
      if (inspector.Adapter == null || inspector.Adapter.Count == 0)
      {
        this.log.Info("No adapter found!");
        return TapStatus.NO_TAP_FOUND;
      }
      foreach (TapAdapter candidate in inspector.Adapter)
      {
        if (!this.excludedTapNames.Any(candidate.NetConnectionID.ToLower().Contains))
        {
          validAdapterFound = true;
          this.log.InfoFormat("Checking adapter {0} {1} for version!", candidate.NetConnectionID, candidate.Version);
          if (inspector.CheckTapVersion(candidate.Version, this.minTapVersion))
            validVersionFound = true;
        }
      }
      if (!validAdapterFound)
      {
        this.log.InfoFormat("No valid adapter found!");
        return TapStatus.NO_TAP_FOUND;
      }
      if (!validVersionFound)
      {
        this.log.InfoFormat("No adapter found with correct version!");
        return TapStatus.TAP_VERSION_INVALID;
      }
      // The first non-excluded adapter named CurrentTapName decides the result, because both
      // branches return. Example: A has the right name but an old version, and B is current under
      // another name; the first loop passes because of B, A then yields TAP_VERSION_INVALID, and
      // CheckAndRepair runs Update.
      foreach (TapAdapter candidate in inspector.Adapter)
      {
        bool nameFound = false;
        if (!this.excludedTapNames.Any(candidate.NetConnectionID.ToLower().Contains))
        {
          if (candidate.NetConnectionID == TapSettings.CurrentTapName)
          {
            this.log.InfoFormat("Found adapter with correct name!");
            nameFound = true;
            if (inspector.CheckTapVersion(candidate.Version, this.minTapVersion))
            {
              this.log.InfoFormat("Found adapter with correct version!");
              if (!inspector.IsAdapterActive(candidate))
              {
                this.log.InfoFormat("Found adapter is inactive!");
                return TapStatus.TAP_FOUND_BUT_INACTIVE;
              }
              // The out adapter is set only on this path.
              adapter = candidate;
              this.log.InfoFormat("Found adapter is ok!");
              return TapStatus.TAP_OK;
            }
          }
          if (nameFound)
          {
            this.log.InfoFormat("No valid version found!");
            return TapStatus.TAP_VERSION_INVALID;
          }
        }
      }
      this.log.InfoFormat("No valid name found!");
      return TapStatus.TAP_NAME_NOT_FOUND;
    }

    /// <summary>
    /// Returns the first non-excluded adapter named CurrentTapName whatever its version; failing
    /// that, the first non-excluded adapter at the required version; otherwise null.
    /// </summary>
    private TapAdapter GetBestAdapter(TapInspector inspector)
    {
      TapAdapter bestAdapter = null;
      if (inspector.Adapter == null || inspector.Adapter.Count == 0)
        return bestAdapter;
      foreach (TapAdapter adapter in inspector.Adapter)
      {
        bool nameFound = false;
        if (!this.excludedTapNames.Any(adapter.NetConnectionID.ToLower().Contains))
        {
          if (adapter.NetConnectionID == TapSettings.CurrentTapName)
          {
            nameFound = true;
            bestAdapter = adapter;
            if (inspector.CheckTapVersion(adapter.Version, this.minTapVersion))
            {
              inspector.CheckTapVersion(adapter.Version, this.minTapVersion);
              return bestAdapter;
            }
          }
          if (nameFound)
            return bestAdapter;
        }
      }
      foreach (TapAdapter adapter in inspector.Adapter)
      {
        if (!this.excludedTapNames.Any(adapter.NetConnectionID.ToLower().Contains) && inspector.CheckTapVersion(adapter.Version, this.minTapVersion))
          return adapter;
      }
      return null;
    }
  }
}
