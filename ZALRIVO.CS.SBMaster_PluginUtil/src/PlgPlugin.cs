using System;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMaster_PluginUtil
{
    public abstract class PlgPlugin : ICommPlugin
    {
        protected string m_Name;
        protected int    m_PortID;
        protected PlgCommManager m_CommManager;
        protected ZALRIVO.CS.SBMaster_PluginUtil.Interfaces.IComm m_IComm;
        protected ICommPluginHost m_ICommPluginHost;

        //This function will construct the IComm corresponding to the plug-in
        protected abstract ZALRIVO.CS.SBMaster_PluginUtil.Interfaces.IComm GetIComm();
      
        public PlgPlugin()
	    {
            //Create IComm object
            m_IComm = GetIComm();
            m_CommManager = new PlgCommManager(m_IComm);
	    }
        #region #### ICommPlugin Members ####
        //Gage is going to open the serial port, this function is the first cmd Gage execute before any other cmd
        void ICommPlugin.OpenPort(IPcdOpenData aIPcdOpenData)
        {
            try
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.INFO, "OpenPort OpenData = {0}", aIPcdOpenData.ToString());
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "OpenPort -> Error:{0}", E.Message);
                PcdException PcdExcep = new PcdException("ICommPlugin.OpenPort", ErrorCode.COMMINGFAIL, "Open Port Failure!\n" + "Plug-in Name: " + m_Name + "\n" + "PcdOpenData: " + aIPcdOpenData.ToString(), E);
                throw PcdExcep;
            }
        }

        //Gage is going to close the serial port
        void ICommPlugin.ClosePort(IPcdOpenData aIPcdOpenData)
        {
            try
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.DEBUG, "ClosePort -> PcdOpenData:{0}", aIPcdOpenData.ToString());
                this.m_IComm.ClosePort(aIPcdOpenData);
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "ClosePort -> Error:{0}", E.Message);
                PcdException PcdExcep = new PcdException("ICommPlugin.ClosePort", ErrorCode.COMMINGFAIL, "Close Port Failure!\n"+"Plug-in Name: " + m_Name + "\n" + "PcdOpenData: " + aIPcdOpenData.ToString(), E);
                throw PcdExcep;
            }
        }

        //Read this only plugin name
        string ICommPlugin.Name
        {
            get { return m_Name; }
        }
        //Gage is setting the reference of Gage function to this plugin. It can be used to call back to Gage
        ICommPluginHost ICommPlugin.SetPluginHost
        {
            set 
            {
                m_ICommPluginHost = value;
                m_CommManager.CommPluginHost = value;
                //Overwrite global logger using Gage's logger
                if (m_ICommPluginHost != null)
                    Globals.Logger.ReplaceLoggerProxy(m_ICommPluginHost.Logger);
                else
                    Globals.Logger.ReplaceLoggerProxy(new LoggerProxy());
            }
        }
        //The port number
        int ICommPlugin.ID
        {
            get { return m_PortID; }
        }
        //Gage is requesting to send PLC command to plug-in
        void ICommPlugin.PostTelegram(IRequest aIRequest, IPcdOpenData aIPcdOpenData)
        {
            PlgRequest Request = null;
            try
            {
                Request = new PlgRequest(aIPcdOpenData, aIRequest);
                m_CommManager.AddTelegram(ref Request);
            }
            catch (PcdException PcdExcp)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "PostTelegram -> Error:{0}", PcdExcp.Message);
                throw PcdExcp;
            }
        }
        //Gage is requesting to unload the plug-in, clear resource
        void ICommPlugin.Unload()
        {
            try
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.INFO, "Unload -> Clean Up Plug-in");
                m_CommManager.Dispose();
                m_IComm.Unload();
            }
            catch (Exception E)
            {
                Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.ERROR, "Unload -> Error:{0}", E.Message);
                PcdException PcdExcep = new PcdException("ICommPlugin.PostTelegram", ErrorCode.COMMINGFAIL, "PostTelegram Failure!\n"+"Plug-in Name: " + m_Name, E);
                throw PcdExcep;
            }
        }
       
        #endregion

        public void GetPluginPorts(out int[] oPorts, out string[] oPortNames)
        {
            Globals.Logger.Log(ZALRIVO.CS.Core.Interfaces.Logger.LogMessageType.INFO, "Get plugin ports");
            m_IComm.GetPluginPorts(out oPorts, out oPortNames);
        }
    }
}
