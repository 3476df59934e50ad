/*
 * Callback signature that takes a command string and returns a string reply.
 */
namespace ZALRIVO.CS.Core.Loader
{
  public delegate string RemoteCommandHandler(string cmd);
}
