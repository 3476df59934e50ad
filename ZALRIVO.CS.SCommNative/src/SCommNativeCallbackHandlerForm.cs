/*
 * Receives driver notifications as WM_COPYDATA messages on a hidden window, reads a fixed header
 * plus trailing ASCII text from the copied block, and raises the event that matches the header's
 * callback id. The handler's integer return value is written to the message result, so it goes
 * back to the sender. Construction and the base disposal both run inside tasks handed to the
 * supplied runner, so the window is made and torn down wherever that runner executes work.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZALRIVO.CS.Core.Interfaces.Loader;
using ZALRIVO.CS.SCommUtil.Interfaces;

namespace ZALRIVO.CS.SCommNative
{
    public class SCommNativeCallbackHandlerForm : Form, ISCommCallbackHandler, IDisposable
    {
        /// <summary>
        /// Win32 copy-data message whose lParam points to a COPYDATASTRUCT; the sender waits for
        /// WndProc, which is how m.Result reaches it.
        /// </summary>
        private const int WM_COPYDATA = 0x4A;

        protected enum CallbackCode
        {
            /// <summary>
            /// Values count up from 0x64, so DRV_CALLBACK is 0x66; WndProc only accepts messages
            /// whose dwData equals it.
            /// </summary>
            DRV_RETRY = 0x64,
            DRV_IOPENDING,
            DRV_CALLBACK,
            DRV_NOIMP,
            DRV_PASSWORD,
            DRV_DISCONNECT,
            DRV_ENQUERY,
            DRV_SEQNUM
        };

        /// <summary>
        /// Ids start at 0; PCD_CALLBACK_MSGYESNO and PCD_CALLBACK_PROGRESS_TXT have no case in
        /// WndProc and reach OnUnknownCallback.
        /// </summary>
        protected enum ComCallbackCode
        {
            PCD_CALLBACK_OPEN,
            PCD_CALLBACK_TEXT,
            PCD_CALLBACK_PROGRESS,
            PCD_CALLBACK_ASKCANCEL,
            PCD_CALLBACK_CLOSE,
            PCD_CALLBACK_ENABLESTOP,
            PCD_CALLBACK_MSGOK,
            PCD_CALLBACK_MSGOKCANCEL,
            PCD_CALLBACK_MSGBUTTON,
            PCD_CALLBACK_MSGYESNO,
            PCD_CALLBACK_PROGRESS_TXT,
        };

        /// <summary>
        /// dwData and lpData are pointer-sized, so lpData is used as a full native address in the
        /// pointer arithmetic below.
        /// </summary>
        protected struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Header at the start of the copied block; m_Size is treated as the total length including
        /// this header, with text following it. Marshal.SizeOf gives 12 bytes for it.
        /// </summary>
        protected struct PCALLBACKSTRUCT
        {
            public int m_Size;
            public ComCallbackCode m_ID;
            public int m_Data;
        }

        /// <summary>
        /// Used only to run construction and base disposal as tasks.
        /// </summary>
        private readonly ITaskRunner uiContext;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Private; instances come only from CreateCallbackForm.
        /// </summary>
        private SCommNativeCallbackHandlerForm(ITaskRunner uiContext)
        {
            this.uiContext = uiContext;
            InitializeComponent();
        }

        #region ISCommCallbackHandler Members

        /// <summary>
        /// Each event gets m_Data and the decoded text, and its return value becomes the message
        /// result; with no subscriber the result is 0.
        /// </summary>
        public event DCallbackNotification OnCallbackOpen;

        public event DCallbackNotification OnCallbackText;

        public event DCallbackNotification OnCallbackProgress;

        public event DCallbackNotification OnCallbackAskCancel;

        public event DCallbackNotification OnCallbackClose;

        public event DCallbackNotification OnCallbackEnableStop;

        public event DCallbackNotification OnCallbackMsgOk;

        public event DCallbackNotification OnCallbackMsgOkCancel;

        public event DCallbackNotification OnCallbackMsgButton;

        /// <summary>
        /// Also receives the raw id as an int, since no named event matches it.
        /// </summary>
        public event DUnknownCallbackNotificaton OnUnknownCallback;

        /// <summary>
        /// The window handle the driver sends to; reading Handle creates the window if it does not
        /// exist yet.
        /// </summary>
        public IntPtr CallbackWnd
        {
            get { return Handle; }
        }

        #endregion

        protected override void WndProc(ref Message m)
        {
            bool processed = false;

            if (m.Msg == WM_COPYDATA)
            {
                var ds = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                int headerSize = Marshal.SizeOf(typeof(PCALLBACKSTRUCT));
                // Messages that are not DRV_CALLBACK, carry no data, or are too short for the
                // header are left to base.WndProc.
                if ((int)CallbackCode.DRV_CALLBACK == ds.dwData.ToInt64() && ds.lpData != IntPtr.Zero && ds.cbData >= headerSize)
                {
                    PCALLBACKSTRUCT pcs = (PCALLBACKSTRUCT)Marshal.PtrToStructure(ds.lpData, typeof(PCALLBACKSTRUCT));

                    // Min keeps the read inside what was actually copied. Example: m_Size 20,
                    // cbData 32 gives 20 - 12 = 8 text bytes; m_Size 40, cbData 16 gives 4.
                    int len = Math.Min(pcs.m_Size, ds.cbData) - headerSize;
                    string iniString = "";
                    if (len > 0)
                    {
                        IntPtr ptr = new IntPtr(ds.lpData.ToInt64() + headerSize);
                        byte[] mbstr = new byte[len];
                        Marshal.Copy(ptr, mbstr, 0, len);
                        // ASCII decoding turns bytes above 127 into '?'.
                        iniString = System.Text.Encoding.ASCII.GetString(mbstr);
                    }

                    int result = 0;
                    switch (pcs.m_ID)
                    {
                        case ComCallbackCode.PCD_CALLBACK_OPEN:
                            if (OnCallbackOpen != null)
                            {
                                result = OnCallbackOpen(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_TEXT:
                            if (OnCallbackText != null)
                            {
                                result = OnCallbackText(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_PROGRESS:
                            if (OnCallbackProgress != null)
                            {
                                result = OnCallbackProgress(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ASKCANCEL:
                            if (OnCallbackAskCancel != null)
                            {
                                result = OnCallbackAskCancel(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_CLOSE:
                            if (OnCallbackClose != null)
                            {
                                result = OnCallbackClose(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ENABLESTOP:
                            if (OnCallbackEnableStop != null)
                            {
                                result = OnCallbackEnableStop(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOK:
                            if (OnCallbackMsgOk != null)
                            {
                                result = OnCallbackMsgOk(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOKCANCEL:
                            if (OnCallbackMsgOkCancel != null)
                            {
                                result = OnCallbackMsgOkCancel(pcs.m_Data, iniString);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGBUTTON:
                            if (OnCallbackMsgButton != null)
                            {
                                result = OnCallbackMsgButton(pcs.m_Data, iniString);
                            }
                            break;
                        default:
                            if (OnUnknownCallback != null)
                            {
                                result = OnUnknownCallback((int)pcs.m_ID, pcs.m_Data, iniString);
                            }
                            break;
                    }
                    // Set even when no handler is attached, so the message still counts as handled
                    // and returns 0 rather than going to base.WndProc.
                    processed = true;
                    m.Result = new IntPtr(result);
                }
            }
            if (!processed)
            {
                base.WndProc(ref m);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Hides Form.Dispose; because the class lists IDisposable itself, calls through that
        /// interface land here. Calls through a Form reference do not. base.Dispose() ends in the
        /// Dispose(bool) override below.
        /// </summary>
        public new void Dispose()
        {
            uiContext.RunTask(new Task(() =>
            {
                base.Dispose();
            }));
        }

        #endregion

        /// <summary>
        /// The form is created inside the task with Visible false. It is returned as the task left
        /// it, so it stays null unless the task has run before RunTask returns.
        /// </summary>
        public static SCommNativeCallbackHandlerForm CreateCallbackForm(ITaskRunner uiContext)
        {
            SCommNativeCallbackHandlerForm form = null;
            uiContext.RunTask(new Task(() =>
            {
                form = new SCommNativeCallbackHandlerForm(uiContext) {Visible = false};
            }));
            return form;
        }

        /// <summary>
        /// Frees the designer container, then lets Form release the window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the empty container and sets the title; no controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Text = "SCommNativeCallbackHandlerForm";
        }
    }
}
