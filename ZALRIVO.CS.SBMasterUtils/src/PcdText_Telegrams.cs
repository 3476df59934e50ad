using System;
using System.Collections.Generic;
using ZALRIVO.CS.SBMasterUtils.Interfaces;
using ZALRIVO.CS.SBUtils;
using Logger = ZALRIVO.CS.Core.Interfaces.Logger;

namespace ZALRIVO.CS.SBMasterUtils
{
    internal class PcdText_Telegrams
    {
        private PcdText_Telegrams()
        { }
        #region PcdWrTextChar

        #region Stub
        /// <summary>
        /// Writes a string via the serial interface.
        /// </summary>
        /// <param name="iISBMasterConnection">reference to SBMaster client object</param>
        /// <param name="number">the number of the variable to be accessed  (12bit)</param>
        /// <param name="offset">variable offset </param>
        /// <param name="text">byte array</param>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static void PcdWrTextChar(ISBMasterConnection iISBMasterConnection, int number, int offset, byte[] text)
        {
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdWrTextChar", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, offset={1}", number, offset);

            // Check the number of bytes.
            int numBytes = text.Length;

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdWrTextChar",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "number > PCD_MAXTEXT", "");
            }

            if (number <= 3999)
            {
                // If the number of bytes exceeds the end of the string, 
                // write only to the end of the string.
                int len = 0;
                foreach (byte b in text)
                {
                    if (b == 0)
                        break;
                    len++;
                }
                if (numBytes > len)
                    numBytes = len;
            }

            int offsetData = 0;
            while (numBytes > 0)
            {
                int bytes = Math.Min(128, numBytes);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);
                                                   
                CRequestBuilder builder = new CRequestBuilder(reqSend, bytes + 6);
                builder.push((byte)37);
                builder.push((byte)(bytes + 3));
                builder.push((Int16)(number));
                builder.push((Int16)(offset));
                builder.push(text, offsetData, bytes);
                builder.update();
                reqSend.RxCount = 0;

                // Send it
                IRequest reqAnswer = iISBMasterConnection.SBMasterClient.SendRequest(
                    iISBMasterConnection, reqSend);

                // Check for accepted/rejected
                if (reqAnswer.Command == RequestType.PCD_ANSWER)
                {
                    PcdUtils.ProcessAckNak("PcdWrTextChar", reqAnswer);
                }

                offset += bytes;
                offsetData += bytes;
                numBytes -= bytes;
            } // While
        }
        #endregion

        /// <summary>
        /// Build requests of PcdWrTextChar
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="number"> number the number of the variable to be accessed  (12bit)</param>
        /// <param name="offset">n the offset of the first byte of the text</param>
        /// <param name="text">byte array which will be written</param>
        /// <returns>List of requests</returns>
        internal static List<IRequest> BuildReq_PcdWrTextChar(ISBMasterConnection iISBMasterConnection, int number, int offset, byte[] text)
        {
            List<IRequest> iRequestList = new List<IRequest>();
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdWrTextChar", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, offset={1}", number, offset);

            // Check the number of bytes.
            int numBytes = text.Length;

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdWrTextChar",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "number > PCD_MAXTEXT", "");
            }

            if (number <= 3999)
            {
                // If the number of bytes exceeds the end of the string, 
                // write only to the end of the string.
                int len = 0;
                foreach (byte b in text)
                {
                    if (b == 0)
                        break;
                    len++;
                }
                if (numBytes > len)
                    numBytes = len;
            }

            int offsetData = 0;
            while (numBytes > 0)
            {
                int bytes = Math.Min(128, numBytes);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, bytes + 6);
                builder.push((byte)37);
                builder.push((byte)(bytes + 3));
                builder.push((Int16)(number));
                builder.push((Int16)(offset));
                builder.push(text, offsetData, bytes);
                builder.update();
                reqSend.RxCount = 0;
                iRequestList.Add(reqSend);

                offset += bytes;
                offsetData += bytes;
                numBytes -= bytes;
            } // While

            return iRequestList;
        }

        /// <summary>
        /// Decodes the requests of PcdWrTextChar
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="iRequestList">List of Requests</param>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static void DecodeRsp_PcdWrTextChar(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
        {
            foreach (IRequest reqAnswer in iRequestList)
            {
                if (reqAnswer.Command == RequestType.PCD_ANSWER)
                {
                    PcdUtils.ProcessAckNak("PcdWrTextChar", reqAnswer);
                }
            }
        }
        #endregion

        #region PcdRdTextChar

        #region Stub
        /// <summary>
        /// Reads a string from the serial interface.
        /// </summary>
        /// <param name="iISBMasterConnection">reference to SBMaster client object</param>
        /// <param name="number">the number of the variable to be accessed  (12bit)</param>
        /// <param name="offset">variable offset </param>
        /// <param name="size">size of the result in bytes</param>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static byte[] PcdRdTextChar(ISBMasterConnection iISBMasterConnection, int number, int offset, int size)
        {
            RequestFlags m_RF = Globals.m_RF;


            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdRdTextChar", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, offset={1}, size={2}", number, offset, size);

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdRdTextChar",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE, "number > PCD_MAXTEXT", "");
            }

            int numBytes = size;
            int offsetData = 0;
            byte[] rx_data = new byte[numBytes];

            while (numBytes > 0)
            {
                int bytes = Math.Min(128, numBytes);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, 6);
                builder.push((byte)33);
                builder.push((byte)(bytes - 1));
                builder.push((Int16)(number));
                builder.push((Int16)(offset));
                builder.update();
                reqSend.RxCount = bytes * System.Runtime.InteropServices.Marshal.SizeOf(typeof(byte));

                // Send it
                IRequest reqAnswer = iISBMasterConnection.SBMasterClient.SendRequest(
                    iISBMasterConnection, reqSend);

                CRequestDecoder dec = new CRequestDecoder(reqAnswer);

                // Get the result
                dec.pop(ref rx_data, offsetData, bytes);

                offset += bytes;
                offsetData += bytes;
                numBytes -= bytes;
            } // While

            return rx_data;
        }
        #endregion

        /// <summary>
        /// Build requests of PcdRdTextChar
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="number"> the number of the variable to be accessed  (12bit)</param>
        /// <param name="offset">n the offset of the first byte of the text</param>
        /// <param name="size">size of the result in bytes</param>
        /// <returns>List of Requests</returns>
        internal static List<IRequest> BuildReq_PcdRdTextChar(ISBMasterConnection iISBMasterConnection, int number, int offset, int size)
        {
            List<IRequest> iRequestList = new List<IRequest>();
            RequestFlags m_RF = Globals.m_RF;


            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdRdTextChar", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, offset={1}, size={2}", number, offset, size);

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdRdTextChar",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE, "number > PCD_MAXTEXT", "");
            }

            int numBytes = size;
            int offsetData = 0;

            while (numBytes > 0)
            {
                int bytes = Math.Min(128, numBytes);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, 6);
                builder.push((byte)33);
                builder.push((byte)(bytes - 1));
                builder.push((Int16)(number));
                builder.push((Int16)(offset));
                builder.update();
                reqSend.RxCount = bytes * System.Runtime.InteropServices.Marshal.SizeOf(typeof(byte));
                iRequestList.Add(reqSend);

                offset += bytes;
                offsetData += bytes;
                numBytes -= bytes;
            } // While

            return iRequestList;
        }

        /// <summary>
        /// Decodes the requests of PcdRdTextChar
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="iRequestList">List of Requests</param>
        /// <returns>values</returns>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static byte[] DecodeRsp_PcdRdTextChar(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
        {
            int dataSize = 0;
            foreach (IRequest iRequest in iRequestList)
            {
                dataSize += iRequest.DataSize;
            }

            byte[] rx_data = new byte[dataSize];
            int offsetData = 0;
            foreach (IRequest iRequest in iRequestList)
            {
                CRequestDecoder dec = new CRequestDecoder(iRequest);
                int bytes = iRequest.DataSize;
                // Get the result
                dec.pop(ref rx_data, offsetData, bytes);
                offsetData += bytes;
            }

            return rx_data;
        }
        #endregion

        #region PcdWrDBItem

        #region Stub
        /// <summary>
        /// Write values in a data block
        /// @version >=L
        /// @version >=JNL
        /// @version >=JN3L
        /// @version >=JNE
        /// </summary>
        /// <param name="iISBMasterConnection">reference to SBMaster client object</param>
        /// <param name="number">the number of the variable to be accessed (12 bit)</param>
        /// <param name="item">no of element to begin with</param>
        /// <param name="values">Array of values</param>

        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static void PcdWrDBItem(ISBMasterConnection iISBMasterConnection, int number, int item, int[] values)
        {
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdWrDBItem", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, item={1}", number, item);

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdWrDBItem",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "number > PCD_MAXDB", "");
            }

            int elements = values.Length;
            int offsetData = 0;

            int numElements = elements;

            while (numElements > 0)
            {
                int numElementsTmp = Math.Min(32, numElements);
                byte bytes = (byte)(numElementsTmp * System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)));
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, bytes + 6);
                builder.push((byte)151);
                builder.push((byte)(bytes + 3));
                builder.push((Int16)(number));
                builder.push((Int16)(item));
                builder.push(values, offsetData, numElementsTmp);
                builder.update();
                reqSend.RxCount = 0;

                // Send it
                IRequest reqAnswer = iISBMasterConnection.SBMasterClient.SendRequest(
                    iISBMasterConnection, reqSend);

                // Check for ack/nak
                if (reqAnswer.Command == RequestType.PCD_ANSWER)
                {
                    PcdUtils.ProcessAckNak("PcdWrDBItem", reqAnswer);
                }
                offsetData += numElementsTmp;
                item += numElementsTmp;
                numElements -= numElementsTmp;

            } // While
        }
        #endregion

        /// <summary>
        /// Build requests of PcdWrDBItem
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="number"> number the number of the variable to be accessed  (12bit)</param>
        /// <param name="item">the offset of the first element</param>
        /// <param name="values">the values to be written</param>
        /// <returns>List of Requests</returns>
        internal static List<IRequest> BuildReq_PcdWrDBItem(ISBMasterConnection iISBMasterConnection, int number, int item, int[] values)
        {
            List<IRequest> iRequestList = new List<IRequest>();
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdWrDBItem", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, item={1}", number, item);

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdWrDBItem",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "number > PCD_MAXDB", "");
            }

            int elements = values.Length;
            int offsetData = 0;

            int numElements = elements;

            while (numElements > 0)
            {
                int numElementsTmp = Math.Min(32, numElements);
                byte bytes = (byte)(numElementsTmp * System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)));
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, bytes + 6);
                builder.push((byte)151);
                builder.push((byte)(bytes + 3));
                builder.push((Int16)(number));
                builder.push((Int16)(item));
                builder.push(values, offsetData, numElementsTmp);
                builder.update();
                reqSend.RxCount = 0;
                iRequestList.Add(reqSend);

                offsetData += numElementsTmp;
                item += numElementsTmp;
                numElements -= numElementsTmp;

            } // While

            return iRequestList;
        }

        /// <summary>
        /// Decodes the requests of PcdWrDBItem
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="iRequestList">List of Requests</param>
        internal static void DecodeRsp_PcdWrDBItem(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
        {
            foreach (IRequest reqAnswer in iRequestList)
            {
                // Check for ack/nak
                if (reqAnswer.Command == RequestType.PCD_ANSWER)
                {
                    PcdUtils.ProcessAckNak("PcdWrDBItem", reqAnswer);
                }
            }
        }
        #endregion

        #region PcdRdDBItem
        #region Stub
        /// <summary>
        /// Read values from a data block
        /// @version >=L
        /// @version >=JNL
        /// @version >=JN3L
        /// @version >=JNE
        /// </summary>
        /// <param name="iISBMasterConnection">reference to SBMaster client object</param>
        /// <param name="number">the number of the variable to be accessed (12 bit)</param>
        /// <param name="item">no of element to begin with</param>
        /// <param name="elements">no of elements to read</param>

        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static int[] PcdRdDBItem(ISBMasterConnection iISBMasterConnection, int number, int item, int elements)
        {
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdRdDBItem", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, item={1}, elements={2}", number, item, elements);

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdRdDBItem",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE, "number > PCD_MAXDB", "");
            }

            if (elements <= 0)
            {
                throw new PcdException("PcdRdDBItem",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "elements must be bigger than 0", "");
            }

            int offsetData = 0;
            int[] rx_data = new int[elements];

            while (elements > 0)
            {
                int elementsTmp = Math.Min(32, elements);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, 6);
                builder.push((byte)150);
                builder.push((byte)(elementsTmp - 1));
                builder.push((Int16)(number));
                builder.push((Int16)(item));
                builder.update();

                reqSend.RxCount = elementsTmp * System.Runtime.InteropServices.Marshal.SizeOf(typeof(int));

                // Send it
                IRequest reqAnswer = iISBMasterConnection.SBMasterClient.SendRequest(
                    iISBMasterConnection, reqSend);

                CRequestDecoder dec = new CRequestDecoder(reqAnswer);

                // Get the result
                dec.pop(ref rx_data, offsetData, elementsTmp);

                offsetData += elementsTmp;
                item += elementsTmp;
                elements -= elementsTmp;
            } // While

            return rx_data;
        }
        #endregion

        /// <summary>
        /// build requests for PcdRdDBItem
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="number"> the number of the variable to be accessed  (12bit)</param>
        /// <param name="item">the offset of the first element</param>
        /// <param name="elements">the number of element to be read</param>
        /// <returns>List of Requests</returns>
        internal static List<IRequest> BuildReq_PcdRdDBItem(ISBMasterConnection iISBMasterConnection, int number, int item, int elements)
        {
            List<IRequest> iRequestList = new List<IRequest>();
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdRdDBItem", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "number={0}, item={1}, elements={2}", number, item, elements);

            // Is correct number?
            if (number > 8191)
            {
                throw new PcdException("PcdRdDBItem",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE, "number > PCD_MAXDB", "");
            }

            if (elements <= 0)
            {
                throw new PcdException("PcdRdDBItem",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "elements must be bigger than 0", "");
            }

            int numElements = elements;

            while (numElements > 0)
            {
                int elementsTmp = Math.Min(32, numElements);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, 6);
                builder.push((byte)150);
                builder.push((byte)(elementsTmp - 1));
                builder.push((Int16)(number));
                builder.push((Int16)(item));
                builder.update();

                reqSend.RxCount = elementsTmp * System.Runtime.InteropServices.Marshal.SizeOf(typeof(int));

                iRequestList.Add(reqSend);

                item += elementsTmp;
                numElements -= elementsTmp;
            }
            return iRequestList;
        }

        /// <summary>
        /// Decodes the requests of PcdRdDBItem
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="iRequestList">List of Requests</param>
        /// <returns>values</returns>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static int[] DecodeRsp_PcdRdDBItem(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
        {
            int dataSize = 0;
            foreach (IRequest iRequest in iRequestList)
            {
                dataSize += (iRequest.DataSize / System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)));
            }

            int[] rx_data = new int[dataSize];
            int offsetData = 0;
            foreach (IRequest iRequest in iRequestList)
            {
                CRequestDecoder dec = new CRequestDecoder(iRequest);
                int bytes = iRequest.DataSize / System.Runtime.InteropServices.Marshal.SizeOf(typeof(int));
                // Get the result
                dec.pop(ref rx_data, offsetData, bytes);
                offsetData += bytes;
            }
            return rx_data;
        }
        #endregion

        #region PcdRdBlockSize

        #region Stub
        /// <summary>
        /// Read block Size
        /// @version >=M3
        /// @version >=JNL
        /// @version >=JN3L
        /// @version >=JNE
        /// </summary>
        /// <param name="iISBMasterConnection">reference to SBMaster client object</param>
        /// <param name="blockType">blockType</param>
        /// <param name="blockNumber">number of the block to read</param>
        /// <param name="elements">no of elements to read</param>
        /// <returns>array with the required size, "array of int"</returns>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static int[] PcdRdBlockSize(ISBMasterConnection iISBMasterConnection,
                                           char blockType, int blockNumber, int elements)
        {
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdRdBlockSize", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "blockType={0}, blockNumber={1}, elements={2}", blockType, blockNumber, elements);

            //Convert the block range to an int, and a check for valid blocks
            int blockRangeNdx = "CXPFSTEDBIA".IndexOf(Char.ToUpper(blockType));
            if (blockRangeNdx == -1)
            {
                throw new PcdException("PcdRdBlockSize",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "Invalid blockType [CXPFSTEDBIA]", "");
            }

            //Create the requests
            byte[] rx_data = new byte[elements * 3];
            int offsetData = 0;

            int totalElements = elements;
            while (elements > 0)
            {
                int elementsTmp = Math.Min(32, elements);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, 5);
                builder.push((byte)156);
                builder.push((byte)(elementsTmp - 1));
                builder.push((byte)blockRangeNdx);
                builder.push((Int16)blockNumber);
                builder.update();

                reqSend.RxCount = elementsTmp * 3;

                // Send it
                IRequest reqAnswer = iISBMasterConnection.SBMasterClient.SendRequest(
                    iISBMasterConnection, reqSend);

                CRequestDecoder dec = new CRequestDecoder(reqAnswer);

                // Get the result
                dec.pop(ref rx_data, offsetData, elementsTmp * 3);
                offsetData += elementsTmp * 3;

                blockNumber += elementsTmp;
                elements -= elementsTmp;
            } // While

            //Now, pattern the data as triplets as it comes in 1, 2, or 3 byte chunks
            int[] block_size = new int[totalElements];
            int sz = 0;
            for (int i = 0; i < totalElements; i++)
            {
                block_size[i] = ((int)rx_data[sz] << 16) + ((int)rx_data[sz + 1] << 8) + ((int)rx_data[sz + 2]);
                sz += 3;
            }
            return block_size;
        }
        #endregion

        /// <summary>
        /// build requests for PcdRdBlockSize
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="blockType">block type</param>
        /// <param name="blockNumber">block number</param>
        /// <param name="elements">number of elements</param>
        /// <returns>List of Requests</returns>
        internal static List<IRequest> BuildReq_PcdRdBlockSize(ISBMasterConnection iISBMasterConnection, char blockType, int blockNumber, int elements)
        {
            List<IRequest> iRequestList = new List<IRequest>();
            RequestFlags m_RF = Globals.m_RF;

            //Tracing
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.TelegramDetails, "{0} pcdconn={1}", "PcdRdBlockSize", iISBMasterConnection.PcdConn);
            iISBMasterConnection.SBMasterClient.Logger.Log(Core.Interfaces.Logger.LogMessageType.IO, "blockType={0}, blockNumber={1}, elements={2}", blockType, blockNumber, elements);

            //Convert the block range to an int, and a check for valid blocks
            int blockRangeNdx = "CXPFSTEDBIA".IndexOf(Char.ToUpper(blockType));
            if (blockRangeNdx == -1)
            {
                throw new PcdException("PcdRdBlockSize",
                                       ErrorCode.INCOMPATIBLE_DATA_TYPE,
                                       "Invalid blockType [CXPFSTEDBIA]", "");
            }

            //Create the requests
            while (elements > 0)
            {
                int elementsTmp = Math.Min(32, elements);
                IRequest reqSend = new CRequest(RequestType.PCD_CYCLIC, iISBMasterConnection.PcdConn,
                                                m_RF, new byte[0]);

                CRequestBuilder builder = new CRequestBuilder(reqSend, 5);
                builder.push((byte)156);
                builder.push((byte)(elementsTmp - 1));
                builder.push((byte)blockRangeNdx);
                builder.push((Int16)blockNumber);
                builder.update();

                reqSend.RxCount = elementsTmp * 3;
                iRequestList.Add(reqSend);

                blockNumber += elementsTmp;
                elements -= elementsTmp;
            } // While

            return iRequestList;
        }

        /// <summary>
        /// Decodes the requests of PcdRdBlockSize
        /// </summary>
        /// <param name="iISBMasterConnection">SBMaster Connection</param>
        /// <param name="iRequestList">List of Requests</param>
        /// <returns> values</returns>
        /// <exception ref="PcdCommException">On invalid reply</exception>
        /// <exception ref="PcdSystemException">On Sbus error</exception>
        /// <seealso cref="PcdGetErrorString"/>
        internal static int[] DecodeRsp_PcdRdBlockSize(ISBMasterConnection iISBMasterConnection, List<IRequest> iRequestList)
        {
            int dataSize = 0;
            foreach (IRequest iRequest in iRequestList)
            {
                dataSize += iRequest.DataSize;
            }

            byte[] rx_data = new byte[dataSize];
            int offsetData = 0;
            foreach (IRequest iRequest in iRequestList)
            {
                CRequestDecoder dec = new CRequestDecoder(iRequest);
                int bytes = iRequest.DataSize;
                // Get the result
                dec.pop(ref rx_data, offsetData, bytes);
                offsetData += bytes;
            }
            int totalElements = dataSize / 3;
            //Now, pattern the data as triplets as it comes in 1, 2, or 3 byte chunks
            int[] block_size = new int[totalElements];
            int sz = 0;
            for (int i = 0; i < totalElements; i++)
            {
                block_size[i] = ((int)rx_data[sz] << 16) + ((int)rx_data[sz + 1] << 8) + ((int)rx_data[sz + 2]);
                sz += 3;
            }
            return block_size;
        }
        #endregion
    }
}
