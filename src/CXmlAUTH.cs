/*
 * Reads the authentication status block returned by CBiosWmi.SecGetAuthStatus and writes its
 * fields into the XML document held by the CHS_GetAuthStatusOutput base. The constructor hands the
 * document to the base, then sets up logging, machine policy and the WMI wrapper, and turns any
 * setup failure into one ChpqException. GetAuthStatus walks the byte buffer with a running offset
 * in this order: SID, user name and domain strings read through CopyBytestoString, a spare-key
 * flag, a list of credential records, and a length-prefixed payload. Along the way it marks token
 * status nodes located by GetTokenNodeAuthStatus. The filled document is then checked with the
 * inherited Validate.
 */
using System;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

using HpProtectTools.PTUtil;
using HpProtectTools.PTCommon.Xml;
using HpProtectTools.PTError;
using HpProtectTools.PTLog;
using HpProtectTools.PTCommon;
using HpProtectTools.PTCommon.ActiveXInput;
using HpProtectTools.PTCommon.ActiveXOutput;
using HpProtectTools.PTCommon.PTTokenCMExceptions;
using PTHostServices.PTCommon.NET.BIOS;

using System.Runtime.Serialization.Formatters.Binary;


namespace BIOSDomain
{
	public class CXmlAUTH : CHS_GetAuthStatusOutput
	{
        private CPTLog m_log;
        private HpProtectTools.PTPolicy.CPTPolicy m_cPTPolicy;
        /// <summary>
        /// Created once in DoInit. GetAuthStatus reads from it both the status buffer and whether
        /// the SID is reported in ASCII.
        /// </summary>
        private CBiosWmi m_wmi;

        private string m_sLogPath = string.Empty;
        /// <summary>
        /// UTF-16 little-endian, the default encoding for CopyBytestoString. m_encASCII is used
        /// only for the SID, and only when m_wmi.prop_bSIDInASCIICapability is true.
        /// </summary>
        private Encoding m_encU16LE = Encoding.Unicode;
        private Encoding m_encASCII = Encoding.ASCII;

        #region Constructor

        /// <summary>
        /// The base receives the document before DoInit runs. DoInit throws if setup fails, so no
        /// partly built instance is returned.
        /// </summary>
        public CXmlAUTH( XmlDocument xDoc)
            : base( xDoc )
		{
            this.DoInit();
		}

        /// <summary>
        /// Initializes object values
        /// </summary>
        private void DoInit()
        {
            //Instantiate the wmi
            try
            {
                m_log = CPTLog.GetLog();
                if (m_log == null)
                    throw new ChpqException("Unable to instatiate logging");

                m_log.LogTraceInMessage(this.GetType().ToString(), "DoInit", "Started");

                CPTLog.SetLoggingLocation(ref m_sLogPath);

                m_cPTPolicy = HpProtectTools.PTPolicy.CPTPolicy.GetPolicy(HpProtectTools.PTPolicy.CPTPolicy.enPolicyType.MachinePolicy);
                if (m_cPTPolicy == null)
                    throw new ChpqException("Can't instantiate Policy");

                m_wmi = new CBiosWmi(false);//this doesn't turn on logging for CAS (the CBiosWmi class might have logging solely due to tracing)
                if (m_wmi == null)
                {
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "m_wmi is null");
                    throw new ChpqException("wmi is null");
                }
            }
            catch (Exception)
            {
                // Every failure in the try, including the ChpqExceptions thrown inside it, is
                // reported as one ChpqException with a fixed message. The critical log entry is
                // written only if logging was obtained.
                if (m_log != null)
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "Unable to communicate with System BIOS");
                throw new ChpqException("Unable to communicate with System BIOS");
            }

            m_log.LogFormatTraceOutMessage(this.GetType().ToString(), "DoInit", "Completed");   
        }

        private bool prop_bSaveXML
        {
            get
            {
                //Assumes m_cPTPolicy will never be null, since it should have been set in the CTOR
                return (m_cPTPolicy != null) && (m_cPTPolicy.BIsSavingXMLEnabled);
            }
        }
        #endregion

        //-------------------------------------------------------------
		// get auth status details and write them to xml file
		//-------------------------------------------------------------
		public int GetAuthStatus()
		{
			m_log.LogTraceInMessage(this.GetType().ToString(), "GetAuthStatus", "Started");
			// Stays EI_INVALID_ERROR when m_wmi is null. Otherwise it takes the status from
			// SecGetAuthStatus, and after a successful call it changes only to EI_HP_XML_ERROR,
			// when validation fails.
			int result = (int)ErrInfo.enErrorInfo.EI_INVALID_ERROR;
			byte[] abyDataOut = null;
			bool bSpareKey = false;
           
			if (m_wmi != null)
			{
				result = (int)m_wmi.SecGetAuthStatus(out abyDataOut);
				if (result == (int)ErrInfo.enErrorInfo.EI_SUCCESS)
				{
                    try
					{
                        // When XML saving is enabled, the raw buffer is passed to DearAby with a
                        // fixed file name before any parsing.
                        if (prop_bSaveXML) DearAby(abyDataOut, "GetAuthStatus_abyDataOut.txt");
						int nOffset = 0; //Offset (Pointer) to read from abyDataOut

						m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "abyDataOut[{0}]:{1}", nOffset, abyDataOut[nOffset]);

						// The buffer is parsed only if the document has a SID node. Without one,
						// nothing is read and the document goes straight to validation.
						XmlNode node_SID = m_xDoc.SelectSingleNode("//" + pt(enUserNode.SID.ToString()), NSMgr);
						if (node_SID != null)
						{
                            string sSID = null;
                            // if we have the SID reported in ascii, then we can handle it 
                            // as ascii for the comparison on certificates
                            if (m_wmi.prop_bSIDInASCIICapability)
                                nOffset = CopyBytestoString(nOffset, abyDataOut, ref sSID, m_encASCII);
                            else
							    nOffset = CopyBytestoString(nOffset, abyDataOut, ref sSID);
							if (nOffset != 0)
							{
								node_SID.InnerText = sSID;
								m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "SID retrieved from BIOS data as '{0}'. Post-offset = {1}", sSID, nOffset);
							}
							node_SID = null;
							string sUserName = null;
							// User name and domain are always decoded as UTF-16LE, whatever
							// encoding the SID used. Each read starts at the offset returned by
							// the previous one.
							nOffset = CopyBytestoString(nOffset, abyDataOut, ref sUserName);
							XmlNode node_UserName = m_xDoc.SelectSingleNode("//" + pt(enUserNode.User.ToString()) + "/" + pt(enNodes.Name.ToString()), NSMgr);
							if (node_UserName != null)
							{
								node_UserName.InnerText = sUserName;
								m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Username retrieved from BIOS data as '{0}'. Post-offset = {1}", sUserName, nOffset);
							}
							node_UserName = null;
							string sDomain = null;
							nOffset = CopyBytestoString(nOffset, abyDataOut, ref sDomain);
							XmlNode node_Domain = m_xDoc.SelectSingleNode("//" + pt(enUserNode.User.ToString()) + "/" + pt(enUserNode.Domain.ToString()), NSMgr);
							if (node_Domain != null)
							{
								node_Domain.InnerText = sDomain;
								m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "User domain retrieved from BIOS data as '{0}'. Post-offset = {1}", sDomain, nOffset);
							}
							node_Domain = null;
							sDomain = null;

							m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Check if SpareKey Recovery, abyDataOut[{0}]:{1}", nOffset, abyDataOut[nOffset]);
							// A single flag byte follows the strings. A non-zero value marks the
							// SpareKey token as Yes and later stops all per-credential marking,
							// although the records are still stepped over.
							if (abyDataOut[nOffset] != 0)
							{
								bSpareKey = true;
								XmlNode nodeSpareKeyToken = GetTokenNodeAuthStatus(TokenNameValue.SpareKey, NSMgr);
								if (nodeSpareKeyToken != null)
									nodeSpareKeyToken.InnerText = enTokenAuthStatusValue.Yes.ToString();
							}
							nOffset++;
							m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Tokens Authenticated: abyDataOut[{0}]:{1}", nOffset, abyDataOut[nOffset]);
							// The count comes from the low byte of a two-byte field, and the extra
							// increment skips the high byte, so at most 255 records are walked.
							int nNumOfCreds = abyDataOut[nOffset++]; //Num of credentials that are Authenticated
							nOffset++;
							for (int nCount = 0; nCount < nNumOfCreds; nCount++)
							{
								int nTokenType;
								int nTokenStatus;
								int nNumOfVar;
								int nSizeOfVar;

								// Each record starting at s has its type byte at s, its status
								// byte at s+2 and its size byte at s+3, and the next record starts
								// at s+5+size. For s = 40 and a size byte of 4, the next record
								// begins at 49.
								nTokenType = nOffset;
								nTokenStatus = nTokenType + 2;
								nNumOfVar = nTokenStatus + 1;
								nSizeOfVar = abyDataOut[nNumOfVar];
								nOffset = nNumOfVar + 2 + nSizeOfVar; //Offset to read from abyDataOut next

								if (bSpareKey == false)
								{
									m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Check if password was authenticated abyDataOut[{0}]:{1}", nTokenType, abyDataOut[nTokenType]);
									// Type bits select the token: 0x01 password, 0x02 fingerprint,
									// 0x04 smart card. Bit 0x01 of the status byte must also be
									// set. A type byte of 0x03 with status 0x01 marks both
									// password and fingerprint.
									if ((abyDataOut[nTokenType] & 0x01) > 0) //Password authenticated 0x01 bit
									{
										m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Authenticating Password, abyDataOut[{0}]:{1}", nTokenStatus, abyDataOut[nTokenStatus]);
										if ((abyDataOut[nTokenStatus] & 0x01) > 0) //Credentials authenticated 0x01 bit
										{
											XmlNode nodePwdToken = GetTokenNodeAuthStatus(TokenNameValue.Password, NSMgr);
											if (nodePwdToken != null)
												nodePwdToken.InnerText = enTokenAuthStatusValue.Yes.ToString();
										}//if( (abyDataOut[nTokenStatus] & 0x01) > 0 )
									}//if( (abyDataOut[nTokenType] & 0x01) > 0 ) 

									m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Check if fingerprint was authenticated abyDataOut[{0}]:{1}", nTokenType, abyDataOut[nTokenType]);
									if ((abyDataOut[nTokenType] & 0x02) > 0) //FingerPrint authenticated 0x02 bit
									{
										m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Authenticating fingerprint, abyDataOut[{0}]:{1}", nTokenStatus, abyDataOut[nTokenStatus]);
										if ((abyDataOut[nTokenStatus] & 0x01) > 0) //Credentials authenticated 0x01 bit
										{
											XmlNode nodeFPToken = GetTokenNodeAuthStatus(TokenNameValue.Fingerprint, NSMgr);
											if (nodeFPToken != null)
												nodeFPToken.InnerText = enTokenAuthStatusValue.Yes.ToString();
										}//if( (abyDataOut[nTokenStatus] & 0x01) > 0 )
									}//if( (abyDataOut[nTokenType] & 0x02) > 0 ) 

									m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Check if JavaCard was authenticated abyDataOut[{0}]:{1}", nTokenType, abyDataOut[nTokenType]);
									if ((abyDataOut[nTokenType] & 0x04) > 0) //Java card authenticated 0x04 bit
									{
										m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Authenticating JavaCard, abyDataOut[{0}]:{1}", nTokenStatus, abyDataOut[nTokenStatus]);
										if ((abyDataOut[nTokenStatus] & 0x01) > 0) //Credentials authenticated 0x01 bit
										{
											XmlNode nodeJCToken = GetTokenNodeAuthStatus(TokenNameValue.SmartCard, NSMgr);
											if (nodeJCToken != null)
												nodeJCToken.InnerText = enTokenAuthStatusValue.Yes.ToString();
										}//if( (abyDataOut[nTokenStatus] & 0x01) > 0 )
									}//if( (abyDataOut[nTokenType] & 0x04) > 0 ) 
								}//if( bSpareKey == false )
							}//for( int nCount=0; nCount < nNumOfCreds; nCount++ )

							#region +Get Payload
							// The length is little-endian, so bytes 0x10 then 0x01 give 0x0110,
							// which is 272. That many bytes are Base64-encoded and appended as a
							// CDATA section under the AuthPayload node inside NonHardware, if that
							// node exists.
							UInt16 usPayloadSize = (UInt16)((abyDataOut[nOffset + 1] << 8) + abyDataOut[nOffset]);
							nOffset += 2; //Skip two bytes for the payload size
							m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetAuthStatus", "Payload size is {0}. Offset is: {1}.", usPayloadSize, nOffset);

							// Convert.ToBase64String throws ArgumentOutOfRangeException when the
							// buffer is shorter than the stated length. Like an index past the end
							// in the reads above, this is logged by the catch below and rethrown.
							string sPwdPayload = Convert.ToBase64String(abyDataOut, nOffset, usPayloadSize);
							XmlNode nodeAuthPayload = m_xDoc.SelectSingleNode("//" + pt(enUserNode.NonHardware.ToString()) + "/" + pt(enUserNode.AuthPayload.ToString()), NSMgr);
							if (nodeAuthPayload != null)
							{
								XmlCDataSection cdataAuthPayload = m_xDoc.CreateCDataSection(sPwdPayload);
								if (cdataAuthPayload != null)
									nodeAuthPayload.AppendChild(cdataAuthPayload);
							}//if( node != null )
							nOffset += usPayloadSize;
							#endregion
						}//if( node_SID != null )
					}//try
					catch (Exception e)
					{
						m_log.LogErrorMessage(this.GetType().ToString(), "GetAuthStatus", "Exception occurred " + e.Message);
						// A bare throw keeps the original exception and its stack trace. A short
						// or malformed buffer therefore ends GetAuthStatus with an exception, not
						// an error code.
						throw;
					}

					//Report if validation failed, else save to xml file
					if (!this.Validate())
					{
						// Validation runs after every successful WMI call, even when no SID node
						// was found. The document is written to disk only when it is invalid and
						// XML saving is enabled.
						result = (int)ErrInfo.enErrorInfo.EI_HP_XML_ERROR;
						m_log.LogFormatErrorMessage(this.GetType().ToString(), "GetAuthStatus", "Invalid XML: {0}", this.ValidationError);
						if (prop_bSaveXML) m_xDoc.Save(m_sLogPath + "\\BIOSDomain_GetAuthStatus_Invalid.xml");
					}
				}//if( result == EI_SUCCESS )
				else
				{
					m_log.LogErrorMessage(this.GetType().ToString(),
						"GetAuthStatus", "GetAuth Status Failed Error: " + result.ToString("X"));
				}
			}//if( m_wmi != null )
			m_log.LogTraceOutMessage(this.GetType().ToString(), "GetAuthStatus", "Completed with: " + result.ToString("X"));

			return result;
		}//	GetAuthStatus

		//-----------------------------------------------------
		// Gets the TokenAuthStatus value for the specified token name
		//-----------------------------------------------------
		private XmlNode GetTokenNodeAuthStatus(String sTokenName, XmlNamespaceManager xnm)
		{
			XmlNode nodePolicy = null;

			// Takes the first NonHardware node, then its Status child whose Name equals
			// sTokenName, and returns that child's TokenAuthStatus node. It returns null when no
			// Status child matches. The NonHardware node must exist, because its result is used
			// without a null check.
			XmlNode nodeTokenStatus = m_xDoc.SelectSingleNode("//" + pt(enNodes.NonHardware.ToString()), xnm);
			XmlNode nodeAuthStatus = nodeTokenStatus.SelectSingleNode(pt(enNodes.Status.ToString()) + "[" + pt(enNodes.Name.ToString()) + "=\"" + sTokenName + "\"]", xnm);
			if (nodeAuthStatus != null)
			{
				nodePolicy = nodeAuthStatus.SelectSingleNode(pt(enNodes.TokenAuthStatus.ToString()), xnm);
			}//if( node_AuthStatus != null ) 

			return nodePolicy;
		}

		/// <summary>
		/// Decodes as UTF-16LE, so the size counts bytes: a size byte of 10 yields 5 characters.
		/// </summary>
		private int CopyBytestoString(int iSizeOffset, byte[] abyData, ref string sData)
		{
            return CopyBytestoString(iSizeOffset, abyData, ref sData, m_encU16LE);
		}

        /// <summary>
        /// Copies the bytes in the abyData to the sData string.
        /// </summary>
        /// <param name="iSizeOffset">The offset of the size field of the string in abyData.</param>
        /// <param name="abyData">The byte array from which the string is copied.</param>
        /// <param name="sData">The string is copied to sData.</param>
        /// <returns>The offset following the string.</returns>
        private int CopyBytestoString(int iSizeOffset, byte[] abyData, ref string sData, Encoding enc)
        {
            //+++++ size 2bytes 
            int iResult = 0;

            // The string data starts two bytes after the size field, but only the first of those
            // bytes is read as the length, which limits a string to 255 bytes. With offset 0 and a
            // size byte of 10, bytes 2 through 11 are decoded and 12 is returned.
            int i_index = iSizeOffset + 2;//skip 2 bytes for containerLen
            int iSize = abyData[iSizeOffset];
            // A zero size leaves sData as it was passed in, which is null for every caller here,
            // but the offset still advances past the two size bytes.
            if (iSize != 0)
            {
				try
				{
					sData = enc.GetString(abyData, i_index, iSize);
				}
				catch (Exception e)
				{
					m_log.LogErrorMessage(this.GetType().ToString(), "CopyBytestoString", "Exception occurred " + e.Message);
					// Decoding past the end of the buffer throws ArgumentOutOfRangeException. It
					// is logged here and passed up to GetAuthStatus.
					throw;
				}
            }

            iResult = i_index + iSize;
            return iResult;
        }//CopyBytestoString
	}//CXmlAUTH
}
