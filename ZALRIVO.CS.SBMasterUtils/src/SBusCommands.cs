using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMasterUtils
{
    /// <summary> S-Bus command codes the telegrams send by name. The tree holds no code named for the
    /// web-server pass-through; the one web-named number of 011's SbusNumbers (cWEB) stands for it. </summary>
    public enum SBusCommands : byte
    {
        PcdWebServerSComm = (byte)SbusNumbers.cWEB,
    }
}
