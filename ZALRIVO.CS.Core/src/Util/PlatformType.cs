/*
 * Platform kinds; CE and Win32 reuse existing values, so they compare equal.
 */
namespace ZALRIVO.CS.Core.Util
{
  public enum PlatformType
  {
    WinFullFramework,
    WinCompactFramework,
    Unix,
    CE = WinCompactFramework,  // alias (018)
    Win32 = WinFullFramework   // alias (018)
  }
}
