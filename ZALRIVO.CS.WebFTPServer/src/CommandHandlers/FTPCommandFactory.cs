/*
 * Registry of command classes keyed by request key; each lookup creates a fresh command and gives
 * it the context passed to the constructor.
 */
using System;
using ZALRIVO.CS.Core.Interfaces.WebServer;
using ZALRIVO.CS.WebFTPServer.Helpers;
using ZALRIVO.CS.WebFTPServer.Interfaces;

namespace ZALRIVO.CS.WebFTPServer.CommandHandlers
{
	/// <summary>
	/// FTP command factory
	/// </summary>
  public class FTPCommandFactory : ClassFactory<FTPCommand>
  {
    #region Constructor

    private readonly ICommandContext commandContext;
    public FTPCommandFactory(ICommandContext iCommandContext)
    {
      commandContext = iCommandContext;
    }

    #endregion

		#region Methods

		public FTPCommand GetCommand(String iCommandKey)
		{
			// The key must be registered (see CommandSupported); for an unknown key GetInstance
			// yields null, which cannot take the context.
			FTPCommand command = this.GetInstance(iCommandKey);
      command.CommandContext = commandContext;
      return command;
		}

    public FTPCommand GetCommand(IHttpRequest iRequest)
    {
      FTPCommand command = this.GetInstance(FTPCommand.GenerateKey(iRequest));
      command.CommandContext = commandContext;
      return command;
    }

    public bool CommandSupported(String iCommandKey)
    {
      return this.ClassSupported(iCommandKey);
    }

    /// <summary>
    /// Keys match case-sensitively, so register them in the lower-case form GenerateKey builds.
    /// </summary>
    public void AddCommand(String iCommandKey, Type iClassType)
    {
      this.AddClass(iCommandKey, iClassType);
    }

    #endregion

  }
}
