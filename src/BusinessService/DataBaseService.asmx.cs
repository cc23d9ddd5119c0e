/*
 * Exposes an ASP.NET web service that sits between client applications and per-business PostgreSQL
 * databases. Shared objects come from application state (event log, key check, transaction, socket
 * and crypto managers), and two passwords come from the local machine registry. Read requests are
 * handed to the transaction manager. A submit runs across several calls that share one
 * SubmitTransaction kept in session state: BeginSubmit creates it, the upload and progress calls
 * use it, and CommitSubmit ends it. Credential-bearing calls decrypt an RSA payload, check the
 * user against the master LoginService, then act; the shared-data queries read a database directly
 * and build XML.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Xml;
using Microsoft.Win32;
using Npgsql;
using SocketNamespace;


namespace BusinessService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DataBaseService : System.Web.Services.WebService
    {
        /// <summary>
        /// Logger taken from application state; the catch blocks of every web method write through
        /// it, so it must be set before any request arrives.
        /// </summary>
        EventViewer m_eventViewer;
        /// <summary>
        /// Key object whose IsPresent() guards most entry points; the constructor also reads its
        /// XML configuration to find the master website.
        /// </summary>
        UniKey m_uniKey;
        String m_masterUrl;
        /// <summary>
        /// Password for the local postgres account, read from the registry and put into every
        /// connection string below.
        /// </summary>
        String m_postgresPassword;
        /// <summary>
        /// Password that PopulateBusinessPlayers compares with the caller's decrypted password
        /// before it does anything.
        /// </summary>
        String m_webservicePassword;

        /// <summary>
        /// Runs for each request, because ASP.NET creates a new service instance per call. The
        /// constructor needs "uniKey" in application state and the registry keys read below to
        /// exist; if either is missing, a null dereference throws here before any web method runs.
        /// </summary>
        public DataBaseService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;
            m_uniKey = Application["uniKey"] as UniKey;
            XmlElement webSiteElement = m_uniKey.xmlConfig.SelectSingleNode("Master/Website") as XmlElement;
            m_masterUrl = String.Format("http://{0}/WebService/", webSiteElement.Attributes["domain"].Value);

            RegistryKey velveTraKey;
            // Walks HKLM\SOFTWARE, then one vendor subkey, then its Postgres and
            // Business\WebService children. Each OpenSubKey returns null for an absent key, so the
            // next call on that result throws.
            velveTraKey = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            velveTraKey = velveTraKey.OpenSubKey("VelveTra");
            RegistryKey postgresKey = velveTraKey.OpenSubKey("Postgres");
            // A direct cast throws if the value is not a string, whereas the 'as' below quietly
            // gives null.
            m_postgresPassword = (String)postgresKey.GetValue("password");
            RegistryKey businessKey = velveTraKey.OpenSubKey("Business");
            RegistryKey webServiceKey = businessKey.OpenSubKey("WebService");
            m_webservicePassword = webServiceKey.GetValue("password") as String;
        }

        /// <summary>
        /// Health check: the method opens a fixed business database and reports true only when
        /// "resources" yields a row. LIMIT 1 means the row count can only be 0 or 1, so an empty
        /// table gives false.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool TestDB()
        {
            String _query = String.Format("select * from resources LIMIT 1");
            // The database name is fixed here, unlike the shared-data methods, which take it from
            // the caller.
            String _connectionString = "Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Database=VelveTra_BusinessesA;Encoding=UTF8";
            NpgsqlConnection _connection = null;
            try
            {
                _connection = new NpgsqlConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception _e)
            {
                m_eventViewer.log("Postgres GetSharedSceneList", EventViewer.TYPE_POSTGRES);
                m_eventViewer.logException(_e);
                // A failed Open returns before the second try, so the finally block that closes
                // the connection never sees a connection that was never opened.
                return false;
            }
            DataSet _dataSet = null;
            try
            {
                _dataSet = new DataSet();
                NpgsqlDataAdapter _npgadapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder _npgCmdBuilder = new NpgsqlCommandBuilder(_npgadapter);
                _npgadapter.SelectCommand = new NpgsqlCommand(_query, _connection);
                _npgadapter.Fill(_dataSet);
                // Returning from inside the try still runs the finally block, so the connection is
                // closed on the true path as well.
                if (_dataSet.Tables[0].Rows.Count == 1)
                    return true;
            }
            catch (Exception _e)
            {
                return false;
            }
            finally
            {
                _connection.Close();
            }
            return false;
        }



        /// <summary>
        /// Returns the transaction manager's answer as a string, or null when the key is absent or
        /// anything throws, because the exception is only logged. The request XML is unescaped by
        /// fixXml first, and the business id is kept in session for later calls.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String RequestData (Int32 i_business, String i_businessDbName, String i_xmlTableRequest, Int32 i_fromChangelist, Boolean i_reqDeleted)
        {
            String _ret = null;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return null;
                String _xmlTableRequest = fixXml (i_xmlTableRequest);
                Session["businessId"] = i_business;
                _ret = (Application["transactionManager"] as TransactionManager).RequestData(i_business, i_businessDbName, _xmlTableRequest, i_fromChangelist, i_reqDeleted);
                SocketManager _socketManager = Application["socketManager"] as SocketManager;
                // A missing socket manager skips only the request logging; the data fetched above
                // is still returned.
                if (_socketManager != null)
                {
                    _socketManager.logRequest(i_business);
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _ret;
        }

        /// <summary>
        /// Same flow as RequestData, except that it calls RequestData2 and returns an XmlElement,
        /// which the service serialises as XML rather than as an escaped string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public XmlElement RequestData2 (Int32 i_business, String i_businessDbName, String i_xmlTableRequest, Int32 i_fromChangelist, Boolean i_reqDeleted)
        {
            XmlElement _ret = null;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return null;
                String _xmlTableRequest = fixXml(i_xmlTableRequest);
                Session["businessId"] = i_business;
                _ret = (Application["transactionManager"] as TransactionManager).RequestData2(i_business, i_businessDbName, _xmlTableRequest, i_fromChangelist, i_reqDeleted);
                SocketManager _socketManager = Application["socketManager"] as SocketManager;
                if (_socketManager != null)
                {
                    _socketManager.logRequest(i_business);
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _ret;
        }

        /// <summary>
        /// The only difference from RequestData2 is the base64 decode before fixXml. A malformed
        /// base64 string throws inside base64Decode; the catch below logs it and the method returns
        /// null.
        /// </summary>
        [WebMethod(EnableSession = true)]
        // i_xmlTableRequest is a base64 encoded string
        public XmlElement RequestData3 (Int32 i_business, String i_businessDbName, String i_xmlTableRequest, Int32 i_fromChangelist, Boolean i_reqDeleted)
        {
            XmlElement _ret = null;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return null;
                String _xmlTableRequest = base64Decode(i_xmlTableRequest);
                _xmlTableRequest = fixXml(_xmlTableRequest);
                Session["businessId"] = i_business;
                _ret = (Application["transactionManager"] as TransactionManager).RequestData2(i_business, i_businessDbName, _xmlTableRequest, i_fromChangelist, i_reqDeleted);
                SocketManager _socketManager = Application["socketManager"] as SocketManager;
                if (_socketManager != null)
                {
                    _socketManager.logRequest(i_business);
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _ret;
        }

        /// <summary>
        /// Does not check the key. It returns 0 when the manager call fails, so a caller cannot
        /// tell an error from a changelist id of 0.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public Int32 GetLastChangelistId(int i_businessId, String i_businessDbName)
        {
            Int32 _ret = 0;
            try
            {
                Session["businessId"] = i_businessId;
                TransactionManager _transactionManager = Application["transactionManager"] as TransactionManager;
                _ret = _transactionManager.getLastChangelistId(i_businessId, i_businessDbName);
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _ret;
        }


        /// <summary>
        /// Opens a submit. The SubmitTransaction returned by the manager is stored in session, and
        /// KeepSession, GetUploadFolder, the upload methods, getUploadProgress and CommitSubmit all
        /// read it from there. Clients must therefore call this first in the same session. App
        /// version and type are stored in session too, and passed to the socket manager's log.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void BeginSubmit(int i_business, String i_businessDbName, String i_appVersion, String i_appType)
        {
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return;
                Session["businessId"] = i_business;
                Session["appVersion"] = i_appVersion;
                Session["appType"] = i_appType;
                Session["SubmitTransaction"] = (Application["transactionManager"] as TransactionManager).BeginSubmit (i_business, i_businessDbName);
                SocketManager _socketManager = Application["socketManager"] as SocketManager;
                if (_socketManager != null)
                {
                    _socketManager.logSubmit(i_business, i_appVersion, i_appType);
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
        }

        /// <summary>
        /// Reports false when there is no open submit: the 'as' cast gives null, the call throws
        /// NullReferenceException, and the catch logs it.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public Boolean KeepSession ()
        {
            Boolean _ret;
            try
            {
                SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                _submitTransaction.keepSession();
                _ret = true;
            }
            catch (Exception _e)
            {
                m_eventViewer.logException (_e);
                _ret = false;
            }
            return _ret;
        }

        /// <summary>
        /// Returns null when there is no open submit in session, through the same null dereference
        /// and logged exception as KeepSession.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetUploadFolder()
        {
            String _retValue = null;
            try
            {
                SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                _retValue = _submitTransaction.GetUploadFolder();
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _retValue;
        }

        /// <summary>
        /// Undoes one level of XML escaping and then turns apostrophes into backticks. Order
        /// matters: "&amp;amp;" is handled last, so "&amp;amp;lt;" becomes "&amp;lt;" and not
        /// "&lt;". For example, "&amp;lt;a v='1'&amp;gt;" becomes "&lt;a v=`1`&gt;". Every request
        /// and changelist string passes through here before it reaches the transaction manager.
        /// </summary>
        String fixXml(String i_xml)
        {
            String _ret = i_xml;
            _ret = _ret.Replace("&lt;", "<");
            _ret = _ret.Replace("&gt;", ">");
            _ret = _ret.Replace("&amp;", "&");
            _ret = _ret.Replace("'", "`");
            return _ret;
        }

        /// <summary>
        /// Decodes base64 into bytes and reads those bytes as UTF-8; "QUI=" becomes the bytes 65,66
        /// and then "AB". Any failure, such as bad padding, is rethrown as a plain Exception whose
        /// message starts with "Error in base64Decode".
        /// </summary>
        String base64Decode(String data)
        {
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();

                byte[] todecode_byte = Convert.FromBase64String(data);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                System.Char[] decoded_char = new System.Char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                String result = new String(decoded_char);
                return result;
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Decode" + e.Message);
            }
        }



        /// <summary>
        /// Finishes a submit. Credentials are decrypted, the user is checked against the master
        /// service, any ad-network details go into the session's transaction, and the changelist is
        /// committed. Privilege and license failures come back to the client as prefixed strings;
        /// other errors return null. The finally block always clears the session transaction, so
        /// each BeginSubmit allows at most one CommitSubmit.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String CommitSubmit(String i_encryptedData, String i_changelist)
        {
            String _retValue = null;
            Int32 _businessId = -1;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return null;
                String _changelist = i_changelist;
                // Base64 is detected by a missing "Changelist" substring. Raw XML containing that
                // element name is used as it is, and anything else is decoded first.
                Boolean _base64 = i_changelist.IndexOf("Changelist") == -1;
                if (_base64)
                {
                    _changelist = base64Decode(_changelist);
                }
                _changelist = fixXml(_changelist);
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                // The decrypted array is read by position: 0 is the client token, 1 the email, 2
                // the password, 3 a monitor count. Fewer than four elements throws
                // IndexOutOfRangeException, which the general catch logs.
                String[] _data = _cryptoManager.rsaDecrypt (i_encryptedData);
                String _token = _data[0];
                String _userEmail = _data[1];
                String _userPassword = _data[2];
                Int32 _maxMonitors = Convert.ToInt32 (_data[3]);
                // getChecksum returns the sum of the character codes of the unescaped changelist.
                Int32 _checksum = getChecksum(_changelist);

                MasterService.LoginService _loginService = new MasterService.LoginService();
                _loginService.Url = m_masterUrl + "LoginService.asmx";
			    String _masterToken = _loginService.RequestToken();
                // The user's email and password are re-encrypted for the master service with both
                // the master token and the client token from _data[0].
                String _masterData = _cryptoManager.rsaEncrypt(_masterToken, _token, new object[] { _userEmail, _userPassword });
                XmlElement _xmlUser = _loginService.GetBusinessUserInfo(_masterData);
                // A null user element means the master service rejected the login. Only a warning
                // is logged, and _retValue stays null.
                if (_xmlUser == null)
                {
                    m_eventViewer.log(String.Format("SubmitData Fail.\n Invalid user:'{0}' or password", _userEmail), EventViewer.TYPE_WARN);
                }
                else
                {
                    Privilege _privilege = new Privilege(_xmlUser);
                    XmlElement _xmlUserElement = _xmlUser.FirstChild as XmlElement;
                    // Takes businessId and maxMonitors from the first child of the master reply.
                    // That business id replaces whatever BeginSubmit put in session, so the commit
                    // goes to the business the master service names.
                    _businessId = Convert.ToInt32(_xmlUserElement.GetAttribute("businessId"));
                    Session["businessId"] = _businessId;
                    Int32 _userMaxMonitors = Convert.ToInt32(_xmlUserElement.GetAttribute("maxMonitors"));
                    SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                    // Ad-network details are optional. When an AdNet element exists, its customer
                    // token is decrypted with the client token before it is stored on the
                    // transaction.
                    if (_xmlUserElement.GetElementsByTagName("AdNet").Count > 0)
                    {
                        XmlElement _adNetElement = _xmlUserElement.GetElementsByTagName("AdNet")[0] as XmlElement;
                        _submitTransaction.adNetCustomerId = Convert.ToInt32(_adNetElement.GetAttribute("customerId"));
                        String _customerToken = _adNetElement.GetAttribute("customerToken");
                        _submitTransaction.adNetCustomerToken = _cryptoManager.decryptResult(_customerToken, _token);
                    }
                    _retValue = (Application["transactionManager"] as TransactionManager).CommitSubmit(_submitTransaction, _businessId, _privilege, _changelist, _userMaxMonitors);
                }
            }
            catch (PrivilegeException _e)
            {
                m_eventViewer.logException(_e);
                _retValue = "no_privilege:" + _e.Message;
            }
            catch (LicensesException _e)
            {
                _retValue = "licenses_exception:" + _e.Message;
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            finally
            {
                Session["SubmitTransaction"] = null;
            }
            return _retValue;
        }

        /// <summary>
        /// Returns the business id resolved by the master service when the template is saved, or -1
        /// for a bad login, a failed save or any exception. Payload positions: 1 email, 2 password,
        /// 3 template name, 4 source template business id.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public Int32 SaveTemplateAs (String i_encryptedData)
        {
            Int32 _businessId = -1;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return -1;
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                String[] _data = _cryptoManager.rsaDecrypt(i_encryptedData);
                String _userEmail = _data[1];
                String _userPassword = _data[2];
                String _templateName = _data[3];
                Int32 _templateBusinessId = Convert.ToInt32(_data[4]);

                MasterService.LoginService _loginService = new MasterService.LoginService();
                _loginService.Url = m_masterUrl + "LoginService.asmx";
                m_eventViewer.log("url=" + _loginService.Url, EventViewer.TYPE_INFO);
                String _masterToken = _loginService.RequestToken();
                // This fixed key, not a client token, is what the login payload is encrypted with
                // here and in the other login-checked methods below.
                String _masterKey = "REPLACE_WITH_MASTER_TOKEN";
                String _masterData = _cryptoManager.rsaEncrypt(_masterToken, _masterKey, new object[] { _userEmail, _userPassword });
                _businessId = _loginService.GetBusinessId(_masterData);
                Session["businessId"] = _businessId;
                if (_businessId == -1)
                {
                    m_eventViewer.log(String.Format("SaveTemplateAs Fail.\n Invalid user:'{0}' or password", _userEmail), EventViewer.TYPE_WARN);
                }
                else
                {
                    if (!(Application["transactionManager"] as TransactionManager).SaveTemplate(_businessId, _templateName, _templateBusinessId))
                    {
                        _businessId = -1;
                        m_eventViewer.log("Error SaveTemplateAs()", EventViewer.TYPE_ERROR);
                    }
                    else
                    {
                        m_eventViewer.log(String.Format("SaveTemplateAs() businessId={0} templateBusinessId={1}", _businessId, _templateBusinessId), EventViewer.TYPE_INFO);
                    }
                }
            }
            catch (Exception _e)
            {
                _businessId = -1;
                m_eventViewer.logException(_e);
            }
            return _businessId;
        }

        /// <summary>
        /// Returns the policy string from the session's submit transaction after a login check. A
        /// rejected login gives "Error", but an exception, including having no open submit, gives
        /// null. The decrypted file name at position 3 is read and not used here.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetAmazonPolicy (String i_encryptedData)
        {
            String _policy = null;
            Int32 _businessId = -1;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return null;
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                String[] _data = _cryptoManager.rsaDecrypt(i_encryptedData);
                String _userEmail = _data[1];
                String _userPassword = _data[2];
                String _fileName = _data[3];

                MasterService.LoginService _loginService = new MasterService.LoginService();
                _loginService.Url = m_masterUrl + "LoginService.asmx";
                String _masterToken = _loginService.RequestToken();
                String _masterKey = "REPLACE_WITH_MASTER_TOKEN";
                String _masterData = _cryptoManager.rsaEncrypt(_masterToken, _masterKey, new object[] { _userEmail, _userPassword });
                _businessId = _loginService.GetBusinessId(_masterData);
                Session["businessId"] = _businessId;
                if (_businessId == -1)
                {
                    m_eventViewer.log(String.Format("GetAmazonPolicy Fail.\n Invalid user:'{0}' or password", _userEmail), EventViewer.TYPE_WARN);
                    _policy = "Error";
                }
                else
                {
                    SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                    _policy = _submitTransaction.GetAmazonPolicy();
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _policy;
        }


        /// <summary>
        /// Uploads raw bytes through the session's submit transaction. Payload positions: 1 email,
        /// 2 password, 3 change type, 4 file name, 5 app id, 6 app password, so the array needs at
        /// least seven elements. There is no key check here. The method returns false for a
        /// rejected login or any exception.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public Boolean UploadSnapshot (String i_encryptedData, Byte[] i_data)
        {
            Boolean _retValue = false;
            Int32 _businessId = -1;
            try
            {
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                String[] _rsaData = _cryptoManager.rsaDecrypt (i_encryptedData);
                String _appID = _rsaData[5];
                String _appPassword = _rsaData[6];
                String _userEmail = _rsaData[1];
                String _userPassword = _rsaData[2];
                String _changeType = _rsaData[3];
                String _fileName = _rsaData[4];

                MasterService.LoginService _loginService = new MasterService.LoginService();
                _loginService.Url = m_masterUrl + "LoginService.asmx";
                String _masterToken = _loginService.RequestToken();
                String _masterKey = "REPLACE_WITH_MASTER_TOKEN";
                String _masterData = _cryptoManager.rsaEncrypt(_masterToken, _masterKey, new object[] { _userEmail, _userPassword });
                _businessId = _loginService.GetBusinessId(_masterData);
                Session["businessId"] = _businessId;
                if (_businessId == -1)
                {
                    m_eventViewer.log(String.Format("UploadSnapshot Fail.\n Invalid user:'{0}' or password", _userEmail), EventViewer.TYPE_WARN);
                }
                else
                {
                    SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                    _retValue = _submitTransaction.UploadSnapshot (_changeType, _fileName, _appID, _appPassword, i_data);
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _retValue;
        }

        /// <summary>
        /// The optional sixth element (index 5) turns on decompression. Payloads with five elements
        /// default to false, and a value Convert.ToBoolean cannot parse throws and makes the method
        /// return false.
        /// </summary>
        [WebMethod (EnableSession = true)]
        public bool UploadResource(String i_encryptedData)
        {
            bool _retValue = false;
            Int32 _businessId = -1;
            try
            {
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                String[] _rsaData = _cryptoManager.rsaDecrypt(i_encryptedData);
                String _appID = _rsaData[3];
                String _userEmail = _rsaData[1];
                String _userPassword = _rsaData[2];
                String _resourceKey = _rsaData[4];
                bool _decompress = (_rsaData.Length > 5) ? Convert.ToBoolean(_rsaData[5]) : false;


                MasterService.LoginService _loginService = new MasterService.LoginService();
                _loginService.Url = m_masterUrl + "LoginService.asmx";
                String _masterToken = _loginService.RequestToken();
                String _masterKey = "REPLACE_WITH_MASTER_TOKEN";
                String _masterData = _cryptoManager.rsaEncrypt(_masterToken, _masterKey, new object[] { _userEmail, _userPassword });
                _businessId = _loginService.GetBusinessId(_masterData);
                Session["businessId"] = _businessId;
                if (_businessId == -1)
                {
                    m_eventViewer.log(String.Format("UploadResource Fail.\n Invalid user:'{0}' or password", _userEmail), EventViewer.TYPE_WARN);
                }
                else
                {
                    SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                    // True is returned as soon as UploadResource comes back without throwing; this
                    // method looks at no other result.
                    _submitTransaction.UploadResource(_resourceKey, _appID, _decompress);
                    _retValue = true;
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _retValue;
        }

        /// <summary>
        /// Truncates the transaction's progress value to an int, and gives 0 when there is no open
        /// submit or the call fails.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public int getUploadProgress()
        {
            int _retValue;
            try
            {
                SubmitTransaction _submitTransaction = Session["SubmitTransaction"] as SubmitTransaction;
                _retValue = (Int32)(_submitTransaction.getUploadProgress());
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
                _retValue = 0;
            }
            return _retValue;
        }

        /// <summary>
        /// Returns a new token from the crypto manager, or null if creating it throws. It needs no
        /// session state and does no key check.
        /// </summary>
        [WebMethod (EnableSession = true)]
        public String RequestToken ()
        {
            String _encryptedData = null;
            try
            {
                _encryptedData = (Application["cryptoManager"] as CryptoManager).createToken();
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _encryptedData;
        }

        /// <summary>
        /// Adds the UTF-16 code of each character with no wrap check; "AB" gives 65+66=131, and an
        /// empty string gives 0.
        /// </summary>
        private int getChecksum(String i_input)
        {
            int _ret = 0;
            for (int i = 0; i < i_input.Length; i++)
            {
                _ret += i_input[i];
            }
            return _ret;
        }

        /// <summary>
        /// Deletes a business only when two checks pass. The id in the payload (position 2) must
        /// equal the id the master service resolves for the email and password (positions 1 and 3).
        /// The socket manager must also allow the deletion; it refuses, for example, while stations
        /// are running. Any other path returns false.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool DeleteAccount(String i_encryptedData)
        {
            Boolean _retValue = false;
            Int32 _businessId = -1;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return false;
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                String[] _data = _cryptoManager.rsaDecrypt(i_encryptedData);
                String _userEmail = _data[1];
                _businessId = Convert.ToInt32(_data[2]);
                String _userPassword = _data[3];
                // The business id from the payload goes into session before the login is checked,
                // so a rejected call still leaves it set.
                Session["businessId"] = _businessId;

                MasterService.LoginService _loginService = new MasterService.LoginService();
                _loginService.Url = m_masterUrl + "LoginService.asmx";
                String _masterToken = _loginService.RequestToken();
                String _masterKey = "REPLACE_WITH_MASTER_TOKEN";
                String _masterData = _cryptoManager.rsaEncrypt(_masterToken, _masterKey, new object[] { _userEmail, _userPassword });
                if (_businessId == -1 || _loginService.GetBusinessId(_masterData) != _businessId)
                {
                    m_eventViewer.log(String.Format("DeleteAccount Fail.\n Invalid user:'{0}' or password", _userEmail), EventViewer.TYPE_WARN);
                }
                else
                {
                    SocketManager _socketManager = Application["socketManager"] as SocketManager;
                    if (_socketManager.allowDeleteBusiness(_businessId))
                    {
                        m_eventViewer.log("DeleteAccount()", EventViewer.TYPE_WARN);
                        _retValue = (Application["transactionManager"] as TransactionManager).DeleteAccount(_userEmail, _businessId);
                    }
                    else
                    {
                        m_eventViewer.log("Prevent DeleteAccount with running stations", EventViewer.TYPE_WARN);
                        return false;
                    }
                }
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
            }
            return _retValue;
        }

        /// <summary>
        /// The LIKE pattern is built by PostgreSQL string concatenation around a bound parameter. A
        /// null search becomes "", so the pattern is '%%' and matches every public, non-deleted
        /// resource with a non-null name. i_businessResource is only echoed back on the root
        /// element.
        /// </summary>
        [WebMethod]
        // i_businessResource can be resource or scenes, for example: "Business_1111:Resource" or "Business_1111:Scenes"
        public String GetSharedResources(String i_businessResource, String i_businessDbName, String i_search)
        {
            XmlDocument _xmlReturnDocument = new XmlDocument();
            _xmlReturnDocument.AppendChild (_xmlReturnDocument.CreateElement ("Result"));
            _xmlReturnDocument.DocumentElement.SetAttribute("businessResource", i_businessResource);
            String _query = "SELECT * FROM resources WHERE change_type!=3 AND resource_public=True AND resource_name LIKE '%' || @search || '%'";
            // The builder sets the database from the caller's value as a separate key, so a name
            // containing ';' cannot add further connection settings.
            String _connectionString = new NpgsqlConnectionStringBuilder("Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Encoding=UTF8") { Database = i_businessDbName }.ConnectionString;
            NpgsqlConnection _connection = null;
            try
            {
                _connection = new NpgsqlConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception _e)
            {
                return null;
            }
            DataSet _dataSet = null;
            try
            {
                _dataSet = new DataSet();
                NpgsqlDataAdapter _npgadapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder _npgCmdBuilder = new NpgsqlCommandBuilder(_npgadapter);
                _npgadapter.SelectCommand = new NpgsqlCommand(_query, _connection);
                _npgadapter.SelectCommand.Parameters.AddWithValue("search", i_search ?? "");
                // If Fill throws, the DataSet keeps no tables, so Tables[0] below throws and the
                // method returns null rather than an empty Result.
                _npgadapter.Fill(_dataSet);
            }
            catch (Exception _e)
            {
                m_eventViewer.log("Postgres GetSharedResources", EventViewer.TYPE_POSTGRES);
                m_eventViewer.logException(_e);
            }
            finally
            {
                _connection.Close();
            }
            try
            {
                foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
                {
                    // Each matching row becomes one Resource element whose attributes hold the
                    // row's values as strings; a DBNull column becomes "".
                    XmlElement _xmlElement = _xmlReturnDocument.CreateElement ("Resource");
                    _xmlReturnDocument.DocumentElement.AppendChild (_xmlElement);
                    _xmlElement.SetAttribute("businessId", _dataRow["business_id"].ToString ());
                    _xmlElement.SetAttribute("resourceId", _dataRow["resource_id"].ToString ());
                    _xmlElement.SetAttribute ("resourceType", _dataRow["resource_type"].ToString ());
                    _xmlElement.SetAttribute("defaultPlayer", _dataRow["default_player"].ToString());
                    _xmlElement.SetAttribute("resourceName", _dataRow["resource_name"].ToString());
                    _xmlElement.SetAttribute("treePath", _dataRow["tree_path"].ToString());
                }
                return _xmlReturnDocument.OuterXml;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Each public, non-deleted player_data row whose value contains the search text becomes a
        /// PlayerData element. The stored value is inserted as markup, so a row whose value is not
        /// well-formed XML makes the whole call return null.
        /// </summary>
        [WebMethod]
        public String GetSharedPlayerData (String i_businessDbName, String i_search)
        {
            XmlDocument _xmlReturnDocument = new XmlDocument ();
            _xmlReturnDocument.AppendChild (_xmlReturnDocument.CreateElement ("Result"));
            String _query = "SELECT * FROM player_data WHERE change_type!=3 AND player_data_public=True AND player_data_value LIKE '%' || @search || '%'";
            NpgsqlConnection _connection = null;
            String _connectionString = new NpgsqlConnectionStringBuilder("Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Encoding=UTF8") { Database = i_businessDbName }.ConnectionString;
            try
            {
                _connection = new NpgsqlConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception _e)
            {
                m_eventViewer.log("Postgres GetSharedPlayerData", EventViewer.TYPE_POSTGRES);
                m_eventViewer.logException(_e);
                return null;
            }
            DataSet _dataSet = null;
            try
            {
                _dataSet = new DataSet();
                NpgsqlDataAdapter _npgadapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder _npgCmdBuilder = new NpgsqlCommandBuilder (_npgadapter);
                _npgadapter.SelectCommand = new NpgsqlCommand (_query, _connection);
                _npgadapter.SelectCommand.Parameters.AddWithValue("search", i_search ?? "");
                _npgadapter.Fill (_dataSet);
            }
            catch (Exception _e)
            {
                return null;
            }
            finally
            {
                _connection.Close ();
            }
            try
            {
                foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
                {
                    XmlElement _xmlElement = _xmlReturnDocument.CreateElement("PlayerData");
                    _xmlReturnDocument.DocumentElement.AppendChild(_xmlElement);
                    _xmlElement.SetAttribute("businessId", _dataRow["business_id"].ToString());
                    _xmlElement.SetAttribute("playerDataId", _dataRow["player_data_id"].ToString());
                    _xmlElement.InnerXml = _dataRow["player_data_value"].ToString();
                }
                return _xmlReturnDocument.OuterXml;
            }
            catch (Exception)
            {
                return null;
            }

        }


        /// <summary>
        /// Runs the same query as GetSharedPlayerData but returns a summary per row: ids, tree
        /// path, source code and the label attribute of the stored player XML, instead of the whole
        /// value.
        /// </summary>
        [WebMethod]
        public String GetSharedSceneList(String i_businessDbName, String i_search)
        {
            XmlDocument _xmlReturnDocument = new XmlDocument();
            _xmlReturnDocument.AppendChild(_xmlReturnDocument.CreateElement("Result"));
            String _query = "SELECT * FROM player_data WHERE change_type!=3 AND player_data_public=True AND player_data_value LIKE '%' || @search || '%'";
            NpgsqlConnection _connection = null;
            String _connectionString = new NpgsqlConnectionStringBuilder("Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Encoding=UTF8") { Database = i_businessDbName }.ConnectionString;
            try
            {
                _connection = new NpgsqlConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception _e)
            {
                m_eventViewer.log("Postgres GetSharedSceneList", EventViewer.TYPE_POSTGRES);
                m_eventViewer.logException(_e);
                return null;
            }
            DataSet _dataSet = null;
            try
            {
                _dataSet = new DataSet();
                NpgsqlDataAdapter _npgadapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder _npgCmdBuilder = new NpgsqlCommandBuilder(_npgadapter);
                _npgadapter.SelectCommand = new NpgsqlCommand(_query, _connection);
                _npgadapter.SelectCommand.Parameters.AddWithValue("search", i_search ?? "");
                _npgadapter.Fill(_dataSet);
            }
            catch (Exception _e)
            {
                return null;
            }
            finally
            {
                _connection.Close();
            }
            try
            {
                foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
                {
                    XmlElement _xmlElement = _xmlReturnDocument.CreateElement("PlayerData");
                    _xmlReturnDocument.DocumentElement.AppendChild(_xmlElement);
                    _xmlElement.SetAttribute("businessId", _dataRow["business_id"].ToString());
                    _xmlElement.SetAttribute("playerDataId", _dataRow["player_data_id"].ToString());
                    _xmlElement.SetAttribute("treePath", _dataRow["tree_path"].ToString());

                    // 'source_code' (for NodeServer),'player_data_value' for VelveTra"
                    String _sourceCode = (_dataRow["source_code"] is DBNull) ? "" : _dataRow["source_code"].ToString();
                    _xmlElement.SetAttribute("sourceCode", _sourceCode);

                    // 'player_data_value'
                    XmlElement _playerWrapper = _xmlReturnDocument.CreateElement("PlayerWrapper");
                    // The value is parsed inside a throwaway wrapper element to reach its first
                    // child. If that child is not an element, for example text, the label is "".
                    // Malformed XML throws, and the method returns null.
                    _playerWrapper.InnerXml = _dataRow["player_data_value"].ToString();
                    XmlElement _player = _playerWrapper.FirstChild as XmlElement;
                    String _label = _player == null ? "" : _player.GetAttribute("label");
                    _xmlElement.SetAttribute("label", _label);
                }
                return _xmlReturnDocument.OuterXml;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Lists campaign boards of non-deleted branch stations that the socket manager reports as
        /// playing, at most one entry per business and campaign board pair.
        /// </summary>
        [WebMethod]
        /**
         * Retrieve an XML with all the campaign-boards that are present on the websites' network
         * @returns XML, e.g.:
         * <CampaignBoardList>
         *  <CampaignBoard businessId="1010" campaignBoardId="1234" boardId="987" campaignId="99">
         * </CampaignBoardList>
         */
        public XmlElement GetSharedCampaignBoards(String i_businessDbName)
        {
            XmlDocument _xmlReturnDocument = new XmlDocument();
            _xmlReturnDocument.AppendChild(_xmlReturnDocument.CreateElement("CampaignBoardList"));
            // Columns are read by position below: 0 business_id, 1 branch_station_id, 2
            // campaign_board_id, 3 board_id, 4 campaign_id. Changing the SELECT order breaks those
            // reads.
            String _query = String.Format(@"SELECT bs.business_id, bs.branch_station_id, cb.campaign_board_id, cb.board_id, cb.campaign_id
                FROM branch_stations AS bs 
                INNER JOIN campaign_boards AS cb
                ON bs.business_id = cb.business_id AND bs.campaign_board_id = cb.campaign_board_id
                WHERE bs.change_type!=3");

            NpgsqlConnection _connection = null;
            String _connectionString = new NpgsqlConnectionStringBuilder("Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Encoding=UTF8") { Database = i_businessDbName }.ConnectionString;
            try
            {
                _connection = new NpgsqlConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception _e)
            {
                m_eventViewer.log("Postgres GetSharedCampaignBoards", EventViewer.TYPE_POSTGRES);
                m_eventViewer.logException(_e);
                return null;
            }
            DataSet _dataSet = null;
            try
            {
                _dataSet = new DataSet();
                NpgsqlDataAdapter _npgadapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder _npgCmdBuilder = new NpgsqlCommandBuilder(_npgadapter);
                _npgadapter.SelectCommand = new NpgsqlCommand(_query, _connection);
                _npgadapter.Fill(_dataSet);
            }
            catch (Exception _e)
            {
                return null;
            }
            finally
            {
                _connection.Close();
            }

            //Avoid duplicity of campaign boards
            SocketManager _socketManager = Application["socketManager"] as SocketManager;
            // Keys look like "1010_1234" (business, campaign board). The first playing station row
            // for a key is kept and later rows with the same key are skipped. Output follows
            // Hashtable order, not query order.
            Hashtable _dupHash = new Hashtable();
            foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
            {
                try
                {
                    // The unboxing casts need int columns. A row whose value is another type or
                    // DBNull throws, and the empty catch skips just that row.
                    int _businessId = (int)_dataRow[0];
                    int _branchStationId = (int)_dataRow[1];
                    int _campaignBoardId = (int)_dataRow[2];
                    String _key = _businessId.ToString() + "_" + _campaignBoardId.ToString();
                    if (_dupHash[_key] == null && _socketManager.isPlaying(_businessId, _branchStationId, 600))
                    {
                        _dupHash[_key] = _dataRow;
                    }
                }
                catch (Exception)
                {
                }
            }
            foreach (DictionaryEntry _de in _dupHash)
            {
                try
                {
                    DataRow _dataRow = (DataRow)_de.Value;
                    XmlElement _xmlElement = _xmlReturnDocument.CreateElement("CampaignBoard");
                    _xmlReturnDocument.DocumentElement.AppendChild(_xmlElement);
                    _xmlElement.SetAttribute("businessId", _dataRow[0].ToString());
                    _xmlElement.SetAttribute("campaignBoardId", _dataRow[2].ToString());
                    _xmlElement.SetAttribute("boardId", _dataRow[3].ToString());
                    _xmlElement.SetAttribute("campaignId", _dataRow[4].ToString());
                }
                catch (Exception)
                {
                }
            }
            return _xmlReturnDocument.DocumentElement;
        }

        /// <summary>
        /// An administrative call. The decrypted email and password (positions 1 and 2) must equal
        /// one fixed account and the registry web-service password before position 3 is read as the
        /// business id. Any exception, including a missing socket manager, returns false.
        /// </summary>
        [WebMethod (EnableSession = true)]
        public bool PopulateBusinessPlayers(String i_encryptedData)
        {
            Int32 _businessId = -1;
            try
            {
                UniKey _uniKey = Application["uniKey"] as UniKey;
                if (!_uniKey.IsPresent())
                    return false;
                CryptoManager _cryptoManager = Application["cryptoManager"] as CryptoManager;
                String[] _data = _cryptoManager.rsaDecrypt(i_encryptedData);
                String _userEmail = _data[1];
                String _userPassword = _data[2];
                if (_userEmail != "operator@service.example" || _userPassword != m_webservicePassword)
                {
                    return false;
                }
                _businessId = Convert.ToInt32(_data[3]);
                Session["businessId"] = _businessId;

                SocketManager _socketManager = Application["socketManager"] as SocketManager;
                _socketManager.PopulateBusinessPlayers(_businessId);
            }
            catch (Exception _e)
            {
                m_eventViewer.logException(_e);
                return false;
            }
            return true;
        }

    }
}
