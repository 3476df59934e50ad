/*
 * Exception that carries a function name, an error code, a message and a base message. It is built
 * either from a CExceptionData record or from parts, where the base part is given as text or taken
 * from another exception's message. Its Message is the same formatted text as ToString, so logs
 * show all four fields.
 */
using System;

namespace ZALRIVO.CS.SBUtils
{
  public class PcdException : System.Exception
  {
    protected int m_FunctionLen;
    protected int m_MsgLen;
    protected int m_BaseMsgLen;
    protected string m_Function;
    protected int m_ErrCode;
    protected string m_Msg;
    protected string m_BaseMsg;

    /// <summary>
    /// The length fields stay 0 on this path; only the other constructors set them.
    /// </summary>
    public PcdException( CExceptionData aDataException )
    {
      m_Function = aDataException.Function;
      PcdErrCode = aDataException.ErrCode;
      m_Msg = aDataException.Msg;
      m_BaseMsg = aDataException.BaseMsg;
    }

    public PcdException( string aFunction, ErrorCode aErrCode, string aMsg, string aBaseMsg )
    {
      m_Function = aFunction;
      // aFunction, aMsg and aBaseMsg must not be null, since their Length is read here.
      m_FunctionLen = m_Function.Length;
      PcdErrCode = aErrCode;
      m_Msg = aMsg;
      m_MsgLen = aMsg.Length;
      m_BaseMsg = aBaseMsg;
      m_BaseMsgLen = m_BaseMsg.Length;
    }

    public PcdException( string aFunction, ErrorCode aErrCode, string aMsg )
      : this( aFunction, aErrCode, aMsg, "" )
    {
    }

    public PcdException( string aFunction, ErrorCode aErrCode, string aMsg, Exception aBaseException )
    {
      m_Function = aFunction;
      m_FunctionLen = m_Function.Length;
      PcdErrCode = aErrCode;
      m_Msg = aMsg;
      m_MsgLen = aMsg.Length;
      // Only the base exception's Message is kept; the exception itself is not stored as
      // InnerException.
      m_BaseMsg = aBaseException.Message;
      m_BaseMsgLen = m_BaseMsg.Length;
    }

    public PcdException( string aFunction, ErrorCode aErrCode, string aMsg, PcdException aBaseException )
    {
      m_Function = aFunction;
      m_FunctionLen = m_Function.Length;
      PcdErrCode = aErrCode;
      m_Msg = aMsg;
      m_MsgLen = aMsg.Length;
      // For a PcdException base, Message is its formatted ToString text, so the whole base record
      // nests inside this base message.
      m_BaseMsg = aBaseException.Message;
      m_BaseMsgLen = m_BaseMsg.Length;
    }

    public string PcdFunction
    {
      get
      {
        return m_Function;
      }
    }

    public ErrorCode PcdErrCode
    {
      get
      {
        return (ErrorCode)m_ErrCode;
      }
      set
      {
        m_ErrCode = (int)value;
      }
    }

    public string PcdMessage
    {
      get
      {
        return m_Msg;
      }
    }

    public string PcdBaseMessage
    {
      get
      {
        return m_BaseMsg;
      }
    }

    public override string Message
    {
      get
      {
        return ToString();
      }
    }
    
    public override string ToString()
    {
      return String.Format("Function:{0}, Code:{1}, Msg:{2}, BaseMsg:{3}", PcdFunction, PcdErrCode, PcdMessage, PcdBaseMessage);      
    }
  }
}
