/*
 * Result of TapManager.CheckAndRepair: either TAP_OK or the repair step that failed.
 */
namespace JALVIVIK.VPN.TAP
{
  public enum TapRepairStatus
  {
    TAP_INSTALL_FAILED,
    TAP_ACTIVATE_FAILED,
    TAP_UPDATE_FAILED,
    TAP_RENAME_FAILED,
    TAP_OK,
  }
}
