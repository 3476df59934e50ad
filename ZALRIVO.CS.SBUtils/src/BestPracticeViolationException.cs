/*
 * Defines an exception that adds nothing to System.Exception but its name, so handlers can catch
 * this case apart; the message passes straight to the base constructor.
 */
using System;
namespace ZALRIVO.CS.SBUtils
{
  /// <summary>
  /// The BestPracticeViolationException occurs, if the application does not
  /// follow some good practice aproaches. E.g. it is an unsave threading rule to call the
  /// Close() function of our Serial Connection from a data eventhandler thread.
  /// As we need to close the connection first, we log this exception to the application eventlog
  /// and then short time later we realy close the connection in a asyncronous manner.
  /// </summary>
  public class BestPracticeViolationException : Exception
  {
    public BestPracticeViolationException(String message) : base(message)
    {
    }
  }
}
