using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ZALRIVO.CS.SCommUtil.Interfaces;

namespace ZALRIVO.CS.SCommNative
{
    /// <summary>
    /// Imports native callback handling.
    /// </summary>
    public class SCommNativeCallbackHandler : Control, ISCommCallbackHandler
    {
        #region Private Constants

        /// <summary>
        /// Callback message from manager or driver.
        /// </summary>
        private const int WM_COPYDATA = 0x4A;

        #endregion

        #region Private Delegates
        // PCD callbacks
        event DCallbackNotification _onCallbackOpen;
        event DCallbackNotification _onCallbackText;
        event DCallbackNotification _onCallbackProgress;
        event DCallbackNotification _onCallbackAskCancel;
        event DCallbackNotification _onCallbackClose;
        event DCallbackNotification _onCallbackEnableStop;
        event DCallbackNotification _onCallbackMsgOK;
        event DCallbackNotification _onCallbackMsgOKCancel;
        event DCallbackNotification _onCallbackMsgButton;
        // custom callbacks
        event DUnknownCallbackNotificaton _onUnknownCallback;

        #endregion
        #region Types

        /// <summary>
        /// Native callback message codes.
        /// </summary>
        protected enum CallbackCode
        {
            /// <summary>
            /// Repeats current command.
            /// </summary>
            DRV_RETRY = 100,

            /// <summary>
            /// Starts callback nesting.
            /// </summary>
            DRV_IOPENDING = DRV_RETRY + 1,

            /// <summary>
            /// UNI Lib callback.
            /// </summary>
            DRV_CALLBACK = DRV_IOPENDING + 1,
            DRV_NOIMP = DRV_CALLBACK + 1,
            DRV_PASSWORD = DRV_NOIMP + 1,
            DRV_DISCONNECT = DRV_PASSWORD + 1,
            DRV_ENQUERY = DRV_DISCONNECT + 1,
            DRV_SEQNUM = DRV_ENQUERY + 1,
        }

        /// <summary>
        /// SComm callback constants.
        /// </summary>
        protected enum ComCallbackCode
        {
            /// <summary>
            /// Open.
            /// </summary>
            PCD_CALLBACK_OPEN = 0x00,

            /// <summary>
            /// Text.
            /// </summary>
            PCD_CALLBACK_TEXT = 0x01,

            /// <summary>
            /// Progress.
            /// </summary>
            PCD_CALLBACK_PROGRESS = 0x02,

            /// <summary>
            /// Ask cancel.
            /// </summary>
            PCD_CALLBACK_ASKCANCEL = 0x03,

            /// <summary>
            /// Close.
            /// </summary>
            PCD_CALLBACK_CLOSE = 0x04,

            /// <summary>
            /// En/Disable the Stop-menuentry.
            /// </summary>
            PCD_CALLBACK_ENABLESTOP = 0x05,

            /// <summary>
            /// Message box with "OK".
            /// </summary>
            PCD_CALLBACK_MSGOK = 0x06,

            /// <summary>
            /// Message box with "Yes" and "No".
            /// </summary>
            PCD_CALLBACK_MSGOKCANCEL = 0x07,

            /// <summary>
            /// Message box with 8 buttons.
            /// </summary>
            PCD_CALLBACK_MSGBUTTON = 0x08,

            /// <summary>
            /// Message Box un Callback-Thread (not yet in use).
            /// </summary>
            PCD_CALLBACK_MSGYESNO = 0x09,

            /// <summary>
            /// Progress indicator with text.
            /// </summary>
            PCD_CALLBACK_PROGRESS_TXT = 0x0A,
        }

        #endregion
        /// <summary>
        /// Creates an instance of NativeCallbackHandler and intitializes it.
        /// </summary>
        public SCommNativeCallbackHandler()
        {
        }
        #region ISCommCallbackHandler Members

        /// <summary>
        /// Event when a pcd_open occured.
        /// 1st param: UNI type
        /// 2nd param: pcd ident number
        /// </summary>
        public event DCallbackNotification OnCallbackOpen
        {
            add => _onCallbackOpen += value;
            remove => _onCallbackOpen -= value;
        }

        /// <summary>
        /// Event when a text change occured.
        /// 1st param: UNI type
        /// 2nd param: text pointer
        /// </summary>
        public event DCallbackNotification OnCallbackText
        {
            add => _onCallbackText += value;
            remove => _onCallbackText -= value;
        }

        /// <summary>
        /// Event when a progress update occured.
        /// 1st param: UNI type
        /// 2nd param: progress value
        /// </summary>
        public event DCallbackNotification OnCallbackProgress
        {
            add => _onCallbackProgress += value;
            remove => _onCallbackProgress -= value;
        }

        /// <summary>
        /// Event when the UNI ask cancel.
        /// 1st param: UNI type
        /// 2nd param: 0 ASCII value for 'Q'
        ///		 1 ASCII value for '\0'
        /// </summary>
        public event DCallbackNotification OnCallbackAskCancel
        {
            add => _onCallbackAskCancel += value;
            remove => _onCallbackAskCancel -= value;
        }

        /// <summary>
        /// Event when a UNI session is closed.
        /// 1st param: UNI type
        /// 2nd param: pcd ident number
        /// </summary>
        public event DCallbackNotification OnCallbackClose
        {
            add => _onCallbackClose += value;
            remove => _onCallbackClose -= value;
        }

        /// <summary>
        ///  Event when the stop button is enabled/disabled.
        /// 1st param: UNI type
        /// 2nd param: 0 Disable the stop button
        ///             1 Enable the stop button
        /// </summary>
        public event DCallbackNotification OnCallbackEnableStop
        {
            add => _onCallbackEnableStop += value;
            remove => _onCallbackEnableStop -= value;
        }

        /// <summary>
        /// Event when a messageBox with a OK button should be displayed.
        /// 1st param: UNI type
        /// 2nd param: pointer to message
        /// </summary>
        public event DCallbackNotification OnCallbackMsgOk
        {
            add => _onCallbackMsgOK += value;
            remove => _onCallbackMsgOK -= value;
        }

        /// <summary>
        /// Event when a messageBox with OK and Cancel buttons should be displayed.
        /// 1st param: UNI type
        /// 2nd param: pointer to message
        /// </summary>
        public event DCallbackNotification OnCallbackMsgOkCancel
        {
            add => _onCallbackMsgOKCancel += value;
            remove => _onCallbackMsgOKCancel -= value;
        }

        /// <summary>
        /// Event when a messageBox with 8 buttons should be displayed.
        /// 1st param: UNI type
        /// 2nd param: pointer to message
        /// </summary>
        public event DCallbackNotification OnCallbackMsgButton
        {
            add => _onCallbackMsgButton += value;
            remove => _onCallbackMsgButton -= value;
        }

        /// <summary>
        /// Event when an unknown callback occured.
        /// 1st param: UNI type
        /// 2nd param: UNI message code
        /// 3rd param: pcd ident number
        /// 4th param: message string
        /// </summary>
        public event DUnknownCallbackNotificaton OnUnknownCallback
        {
            add => _onUnknownCallback += value;
            remove => _onUnknownCallback -= value;
        }

        /// <summary>
        /// Gets window handle of this class.
        /// </summary>
        public IntPtr CallbackWnd => Handle;

        #endregion

        /// <summary>
        /// Processes Windows Messages on interstation objects - Receives Copydata messages.
        /// </summary>
        /// <param name="m">Windows Message.</param>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                bool bCallback;

                bCallback = ((int)CallbackCode.DRV_CALLBACK == (int)m.WParam);
                if (bCallback)
                {
                    // live data are transmitted via stack which must be read here
                    // the size of the following data

                    var ptrData = m.LParam.ToInt64(); // here a pointer to bytes

                    // In following lines I'll use this pointer and increment it in order to read bytes sequentially.
                    var sizeCopyDataWithoutIntAndChars = Marshal.ReadInt32(new IntPtr(ptrData));

                    // gets a pointer from LParam 
                    // interpretes Wparam with code for native callback
                    ptrData += Marshal.SizeOf(sizeCopyDataWithoutIntAndChars);
                    // display type
                    var callbackCode = (ComCallbackCode)Marshal.ReadInt32(new IntPtr(ptrData));
                    ptrData += sizeof(int);
                    // section identifier
                    var uni = Marshal.ReadInt32(new IntPtr(ptrData));
                    ptrData += Marshal.SizeOf(uni);

                    // Because of an omitted unicode support of my implementation here first.
                    var iTextSize = sizeCopyDataWithoutIntAndChars - 12; // ignore: 4 (size) + 4 (type) + 4 (uni)
                    var sText = "";
                    if (iTextSize > 0)
                    {
                        var dataText = new Byte[iTextSize];
                        Marshal.Copy(new IntPtr(ptrData), dataText, 0, iTextSize);
                        sText = Encoding.ASCII.GetString(dataText);
                        sText = sText.Substring(0, sText.Length - 1); // cut off last '\0' char to prevent from errors
                    }

                    switch (callbackCode)
                    {
                        case ComCallbackCode.PCD_CALLBACK_OPEN:
                            _onCallbackOpen?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_TEXT:
                            _onCallbackText?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_PROGRESS:
                            _onCallbackProgress?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ASKCANCEL:
                            _onCallbackAskCancel?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_CLOSE:
                            _onCallbackClose?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ENABLESTOP:
                            _onCallbackEnableStop?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOK:
                            _onCallbackMsgOK?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOKCANCEL:
                            _onCallbackMsgOKCancel?.Invoke(uni, sText);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGBUTTON:
                            _onCallbackMsgButton?.Invoke(uni, sText);
                            break;
                        default:
                            _onUnknownCallback?.Invoke((int)callbackCode, uni, sText);
                            break;
                    }
                }
                else
                {
                    base.WndProc(ref m);
                }
            }
            else
            {
                base.WndProc(ref m);
            }
        }
    }
}
