/*
 * Holds the communication plugin, its open data and the server-side client for one connection, set
 * once in the constructor and only read afterwards through properties.
 */
using ZALRIVO.CS.SBMasterUtils.Interfaces;

namespace ZALRIVO.CS.SBMasterUtils
{
   public class PcdConnection
   {

      private ICommPlugin m_plugin;
      private PcdOpenData m_pcdopendata;
      private ISBMasterClient_ServerIfc m_sbmasterClient;

      /// <summary>
      /// Stores the three references as given; none is checked for null, so each property returns
      /// exactly what was passed in.
      /// </summary>
      public PcdConnection(ICommPlugin pcdPlugin, PcdOpenData pcdopendata, ISBMasterClient_ServerIfc sbmasterClient)
      {
         m_plugin = pcdPlugin;
         m_pcdopendata = pcdopendata;
         m_sbmasterClient = sbmasterClient;
      }

      ~PcdConnection()
      {

      }

      public ICommPlugin Plugin
      {
         get
         {
            return m_plugin;
         }
      }
      public PcdOpenData Pcdopendata
      {
         get
         {
            return m_pcdopendata;
         }
      }
      public ISBMasterClient_ServerIfc SBMasterClient
      {
         get
         {
            return m_sbmasterClient;
         }
      }
   }

}
