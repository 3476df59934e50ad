/*
 * Contract for a communication plugin: turn a request into a telegram, send frames, close a port,
 * unload, and list its ports.
 */
using System;
namespace ZALRIVO.CS.SBMaster_PluginUtil.Interfaces
{
    public interface IComm
    {
        byte[] FormatTelegram(PlgRequest aRequest);

        void Send(Byte[] aFrame);

        void ClosePort(SBMasterUtils.Interfaces.IPcdOpenData aIPcdOpenData);

        void Unload();

        void GetPluginPorts(out int[] oPorts, out string[] oPortNames);
    }
}
