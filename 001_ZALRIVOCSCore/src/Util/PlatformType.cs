namespace ZALRIVO.CS.Core.Util
{
  public enum PlatformType
  {
    WinFullFramework,
    WinCompactFramework,
    Unix
  }
}
