/*
 * Result of TapManager's adapter check, from which CheckAndRepair picks the repair step.
 */
namespace JALVIVIK.VPN.TAP
{
  public enum TapStatus
  {
    NO_TAP_FOUND,
    TAP_VERSION_INVALID,
    TAP_NAME_NOT_FOUND,
    TAP_FOUND_BUT_INACTIVE,
    TAP_OK,
    UNKOWN,
  }
}
