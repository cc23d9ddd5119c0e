/*
 * Accepts a change set as base64 text in one or more segments, stages uploaded or downloaded
 * resource files under a per-instance upload folder, and applies the change set to PostgreSQL in a
 * single transaction. Files go to an S3 bucket when an access key is set and to a local directory
 * otherwise. SubmitData2 decodes the buffered text and passes it to SubmitData. SubmitData records
 * a changelist and runs updateTable for each table element; placeholder ids are resolved through
 * getPrimaryId into m_tables. It then renames staged files to their new ids, refreshes the player
 * collection, commits, and notifies the ad network about added and deleted stations. Segments and
 * uploads must therefore arrive before SubmitData2 is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Npgsql;
using SocketNamespace;
using System.Web;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace BusinessService
{
    /// <summary>
    /// m_tables and m_stationNames are only added to in this class, so their entries last for the
    /// instance's lifetime and each SubmitData call reports all of them.
    /// </summary>
    public class SubmitTransaction: Transaction
    {
        // Fields
        private string m_adNetDomain;
        /// <summary>
        /// The value -1 means no ad network customer is attached. SubmitData compares against -1 to
        /// decide whether to create station targets before the submit and whether to notify the ad
        /// network after it.
        /// </summary>
        private int m_adNetCustomerId = -1;
        /// <summary>
        /// Post-commit ad network calls also require this token to be non-null. The pre-submit
        /// target generation checks only the customer id.
        /// </summary>
        private string m_adNetCustomerToken = null;
        /// <summary>
        /// A non-null key selects S3 storage in every file method of this class. A null key selects
        /// the local directory tree under m_businessResourceDir.
        /// </summary>
        private string m_amazonAccessKeyID;
        private string m_amazonSecretAccessKey;
        /// <summary>
        /// Staged objects and final resource objects both live in this single bucket, so renaming a
        /// resource is a copy within the bucket.
        /// </summary>
        private string m_amazonResourceBucket;
        /// <summary>
        /// Holds the concatenated base64 segments. It starts empty and is decoded only as a whole
        /// in SubmitData2.
        /// </summary>
        private string m_xmlData;
        /// <summary>
        /// Passed on to updateTable by SubmitData2. A null privilege skips every table privilege
        /// check there.
        /// </summary>
        private Privilege m_privilege;
        /// <summary>
        /// Example entry: "resource_id" maps to an inner table where handle "h12" maps to the id
        /// string "57". The same inner table is used to rename staged files and to build the Result
        /// XML.
        /// </summary>
        private Hashtable m_tables;  // id field name --> hashtable: (h variable, id)
        /// <summary>
        /// Names the staging segment of every upload path. In local mode, removeUploadFolder sets
        /// it to null once the folder has been deleted.
        /// </summary>
        private string m_uploadFolder;

        /// <summary>
        /// Keys are boxed ints taken from the inserted primary value. Lookups after the commit use
        /// int loop variables, which compare equal in a Hashtable.
        /// </summary>
        private Hashtable m_stationNames = new Hashtable(); // branch station id --> name of a station added in this submit

        // constructor
        public SubmitTransaction(string i_adNetDomain, string i_businessResourceDir, string i_amazonAccessKeyID, string i_amazonSecretAccessKey, string i_amazonResourceBucket, int i_businessId, Privilege i_privilege, EventViewer i_eventViewer)
                : base(i_businessResourceDir, i_businessId, i_eventViewer)
        {
            m_adNetDomain = i_adNetDomain;
            m_amazonAccessKeyID = i_amazonAccessKeyID;
            m_amazonSecretAccessKey = i_amazonSecretAccessKey;
            m_amazonResourceBucket = i_amazonResourceBucket;
            m_privilege = i_privilege;

            m_businessResourceDir = i_businessResourceDir;

            m_tables = new Hashtable();
            // The tick count of the construction time becomes the staging folder name. Instances
            // created at different ticks stage their files in different folders.
            m_uploadFolder = DateTime.Now.Ticks.ToString();
            m_xmlData = "";

        }


        // public methods
        public int adNetCustomerId
        {
            get { return m_adNetCustomerId; }
            set { m_adNetCustomerId = value; }
        }
        /// <summary>
        /// Setting a token, together with a customer id other than -1, enables the ad network calls
        /// that run after the commit.
        /// </summary>
        public string adNetCustomerToken
        {
            get { return m_adNetCustomerToken; }
            set { m_adNetCustomerToken = value; }
        }

        /// <summary>
        /// Adds the received XML data to existing XML data.
        /// </summary>
        /// <param name="i_xmlData">xml data segment</param>
        public void BuildCommitData(string i_xmlData)
        {
            // The segments are joined in the order they are received, so they must be sent in
            // order. A partial segment is only checked when SubmitData2 decodes the whole string.
            m_xmlData += i_xmlData;
        }

        /// <summary>
        /// Get upload folder name.
        /// </summary>
        /// <returns>upload folder name</returns>
        public string GetUploadFolder()
        {
            // Returns the tick-based folder name, or null once removeUploadFolder has cleared it
            // in local mode.
            return m_uploadFolder;
        }

        /// <summary>
        /// Uploads the received file.
        /// </summary>
        /// <param name="i_files">uploaded file(s)</param>
        /// <param name="i_filename">file name</param>
        public void uploadFiles(HttpFileCollection i_files, string i_filename)
        {
            // Only the first posted file is stored; any further files in the collection are
            // ignored. An empty collection does nothing.
            if (i_files.Keys.Count > 0)
            {
                string key = i_files.Keys[0];
                HttpPostedFile file = i_files.Get(key);
                // The part of i_filename before its first dot is later looked up as a resource
                // handle. An upload named "h5.png" therefore ends up as "<id>.png" under the
                // business resources once the submit resolves h5.
                string keyName = string.Format("business{0}/{1}/new/resources/{2}", businessId, m_uploadFolder, i_filename);
                string localFileName = string.Format("{0}\\business{1}\\{2}\\new\\resources\\", m_businessResourceDir, m_businessId, m_uploadFolder);
                if(m_amazonAccessKeyID != null)
                {
                    Amazon.S3.Transfer.TransferUtility S3Util = new TransferUtility(m_amazonAccessKeyID, m_amazonSecretAccessKey);
                    Amazon.S3.Transfer.TransferUtilityUploadRequest S3Request = new TransferUtilityUploadRequest();
                    S3Request.InputStream = file.InputStream;
                    S3Request.BucketName = this.m_amazonResourceBucket;
                    S3Request.Key = keyName;
                    // The object is uploaded publicly readable. The copies made in SubmitData set
                    // their own ACL.
                    S3Request.Headers["x-amz-acl"] = "public-read";
                    S3Util.Upload(S3Request);
                    // Upload blocks until the transfer ends, so the utility can be disposed
                    // straight afterwards.
                    S3Util.Dispose();
                }
                else
                {
                    // CreateDirectory also builds any missing parent folders of the staging path.
                    if(!Directory.Exists(localFileName))
                        Directory.CreateDirectory(localFileName);
                    file.SaveAs(localFileName + i_filename);
                }
            }       // End-if (i_files.Keys.Count > 0)
        }

        /// <summary>
        /// Commits the received xml data
        /// Updates (as the result of the commit) the available players data (active and offline)
        /// 
        /// Returns the (id) resource mapping (real id --> hashcode).
        /// </summary>
        /// <param name="i_connection">database connection</param>
        /// <param name="i_socketManager">socket access object</param>
        /// <param name="i_maxBusinessPlayers">maximum allowed players in subscription</param>
        /// <returns>resource mapping</returns>
        public string SubmitData2(NpgsqlConnection i_connection, SocketManager i_socketManager, int i_maxBusinessPlayers)
        {
            // These three replacements map the transport alphabet back to standard base64. The
            // target characters are never among the source characters, so the order of the
            // replacements does not matter. Example: "ab-c_d.." becomes "ab/c+d==".
            m_xmlData = m_xmlData.Replace(".", "="); 
            m_xmlData = m_xmlData.Replace("_", "+");
            m_xmlData = m_xmlData.Replace("-", "/");

            string decodedXmlData = base64Decode(m_xmlData);

            // m_businessId is passed as the business id, so the id comparison at the start of
            // SubmitData always passes on this path.
            return SubmitData(i_connection, m_businessId, m_privilege, decodedXmlData, i_socketManager, i_maxBusinessPlayers);
        }

        /// <summary>
        /// Converts base64 text to bytes and decodes them as UTF-8. GetCharCount sizes the buffer
        /// before GetChars fills it. An empty string yields an empty result, which SubmitData then
        /// rejects with a warning.
        /// </summary>
        private string base64Decode(string data)
        {
            try
            {
            System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
            System.Text.Decoder utf8Decode = encoder.GetDecoder();

            byte[] todecode_byte = Convert.FromBase64String(data);
            int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
            char[] decoded_char = new char[charCount];
            utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
            string result = new String(decoded_char);
            return result;
            }
            catch (Exception e)
            {
                // The original exception is replaced, and only its message survives. It is
                // appended straight after the prefix with no separator.
                throw new Exception("Error in base64Decode" + e.Message);
            }
        }

        /// <summary>
        /// Returns the Result element's XML, which lists the handle-to-id pairs. It returns null
        /// without touching the database when the business ids differ or the data is empty. Any
        /// failure after parsing starts rolls the transaction back and is rethrown.
        /// </summary>
        public string SubmitData(NpgsqlConnection i_connection, int i_businessId, Privilege i_privilege, string i_xmlData, SocketManager i_socketManager, int i_maxBusinessPlayers)
        {
            // Filled from the branch_station_id handles in m_tables after all tables are
            // processed.
            ArrayList addedStations = new ArrayList();    // array of branch station ids
            // Filled by updateTable, but only for station rows that were actually marked deleted.
            ArrayList deletedStations = new ArrayList();    // array of branch station ids

            if (i_businessId != m_businessId)
            {
                this.m_eventViewer.log(string.Format("SubmitData() {0}!={1}", i_businessId, m_businessId), EventViewer.TYPE_ERROR);
                return null;
            }
            else if (i_xmlData == null || i_xmlData == "")
            {
                this.m_eventViewer.log("SubmitData(null)", EventViewer.TYPE_WARN);
                return null;
            }

            XmlDocument xmlResult = new XmlDocument();
            // Every changelist, row and id-counter change below uses this transaction. It is
            // committed only after files are moved and the player collection accepts the change.
            NpgsqlTransaction transaction = i_connection.BeginTransaction();

            // generate station targets and make sure that stations have a (non-zero) target assigned
            try
            {
                // Gives stations that have a name and are not deleted an ad network target before
                // the new data is applied. A failure here is logged and does not stop the submit.
                if (m_adNetCustomerId != -1)
                {
                    string cmd = "";

                    // change_type 3 is the value that the delete path of updateTable writes, so
                    // rows already marked deleted are excluded.
                    string stationsCmd = string.Format(@"select * from branch_stations where change_type!=3 and station_name!='' 
                    and (adnet_target_id is null or adnet_target_id=0)
                    and business_id={0}", m_businessId);
                    DataSet ds = GetData(stationsCmd, i_connection, transaction);
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        // Labels are sent as one comma-joined list, so commas inside a name are
                        // replaced with spaces first. Example: "Lobby, East" and "Bar" are sent as
                        // "Lobby  East,Bar".
                        string labels = "";
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            string label = (string)dr["station_name"];
                            label = label.Replace(',', ' ');
                            if (labels != "")
                                labels += ",";
                            labels += label;
                        }
                        WebClient wc = new WebClient();
                        string targets = wc.DownloadString(string.Format("https://{0}/adNetTarget.ashx?command=createTargets&customerId={1}&customerToken={2}&targetLabels={3}",
                            m_adNetDomain,
                            m_adNetCustomerId,
                            m_adNetCustomerToken,
                            HttpUtility.UrlEncode(labels))
                        );

                        System.Web.Script.Serialization.JavaScriptSerializer serializer =
                            new System.Web.Script.Serialization.JavaScriptSerializer();
                        // The response is read as a JSON array of integers. It is matched to the
                        // selected rows by position.
                        List<int> targets_serial = serializer.Deserialize<List<int>>(targets);

                        // Target ids are written only when one id comes back per selected station.
                        // Otherwise cmd stays empty.
                        if (targets_serial.Count == ds.Tables[0].Rows.Count)
                        {
                            for (int i = 0; i < targets_serial.Count; i++)
                            {
                                int targetId = targets_serial[i];
                                DataRow dr = ds.Tables[0].Rows[i];
                                int branchStationId = (int)dr["branch_station_id"];
                                // Statements are collected into one batch, separated by semicolons
                                // and newlines, and sent by a single GetData call.
                                cmd += string.Format("UPDATE branch_stations SET adnet_target_id={0} WHERE business_id={1} and branch_station_id={2};\n", targetId, m_businessId, branchStationId);
                            }
                        }
                        GetData(cmd, i_connection);
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure the stations keep a null or zero target, so the next submit
                // selects them again.
                this.m_eventViewer.log("Generate target token fail", EventViewer.TYPE_ERROR);
                m_eventViewer.logException(ex);
            }
            // end generate station targets            

            ArrayList deletedFiles = new ArrayList();
            try
            {
                // add result root element
                xmlResult.AppendChild(xmlResult.CreateElement("Result"));

                XmlDocument xmlData = new XmlDocument();
                // Malformed XML throws here and takes the rollback path below.
                xmlData.InnerXml = i_xmlData;

                // create new changelist
                int changelistId = this.GetNextId(i_connection, transaction, "changelist_id");
                // The new changelist id is reserved through the globals counter. Every updated,
                // added or deleted row in this submit is stamped with it.
                string existingCommand = string.Format("INSERT INTO changelists (business_id,changelist_id) VALUES ({0},{1})", m_businessId, changelistId);
                this.GetData(existingCommand, i_connection, transaction);
                // The response reports this changelist id to the caller as lastChangelistId.
                xmlResult.DocumentElement.SetAttribute("lastChangelistId", changelistId.ToString());

                // update the database table
                foreach (XmlElement elmTable in xmlData.DocumentElement)
                {
                    // Each child element of the root describes one table. The tables are processed
                    // in document order and share m_tables, so a handle first resolved in one
                    // table gets the same id when a later table refers to it.
                    this.updateTable(i_socketManager, i_connection, transaction, i_privilege, changelistId, elmTable, deletedStations);
                }

                // get mapping (real id --> hashcode)
                foreach (DictionaryEntry de in m_tables)
                {
                    // Example output: <Table name="resource_id"><Rec handle="h3"
                    // id="57"/></Table>. The list includes ids allocated for new rows and the
                    // handles recorded for updated rows.
                    XmlElement xmlTable = xmlResult.CreateElement("Table");
                    xmlResult.DocumentElement.AppendChild(xmlTable);

                    string idField = de.Key.ToString();
                    xmlTable.SetAttribute("name", idField);


                    Hashtable value = de.Value as Hashtable;
                    foreach (DictionaryEntry de2 in value)
                    {
                        XmlElement xmlRec = xmlResult.CreateElement("Rec");
                        xmlTable.AppendChild(xmlRec);

                        string handle = de2.Key.ToString();
                        string id = de2.Value.ToString();
                        xmlRec.SetAttribute("handle", handle);
                        xmlRec.SetAttribute("id", id);

                        // Every branch_station_id handle in the map counts as an added station.
                        // This includes handles resolved only because another table referred to
                        // them.
                        if (idField == "branch_station_id")
                        {
                            addedStations.Add(Convert.ToInt32(id));
                        }
                    }

                    // move the uploaded files to resources directory; rename them at the same time
                    if (idField == "resource_id")
                    {
                        // Copies each staged object whose handle was resolved to
                        // business{n}/resources/<id><extension>. It does the same for the icons
                        // sub-prefix, then deletes the staged objects.
                        if(m_amazonAccessKeyID != null)
                        {
                            IAmazonS3 uploader = new AmazonS3Client(m_amazonAccessKeyID, m_amazonSecretAccessKey);
                            string localKeyName = string.Format(@"business{0}/{1}/new/resources", m_businessId, m_uploadFolder);
                            string targetKeyName = string.Format(@"business{0}/resources", m_businessId);
                            ListObjectsRequest S3Request = new ListObjectsRequest();
                            // The prefix is listed without a delimiter, so objects under the icons
                            // sub-prefix are listed in this pass too.
                            S3Request.Prefix = localKeyName;
                            S3Request.BucketName = this.m_amazonResourceBucket;
                            do
                            {
                                ListObjectsResponse S3Respond = uploader.ListObjects(S3Request);
                                for(int i = 0; i < S3Respond.S3Objects.Count; ++i)
                                {
                                    string fileKeyName = S3Respond.S3Objects[i].Key;
                                    // Example: the key ".../new/resources/h3.jpg" gives prefix
                                    // "h3" and postfix ".jpg". If value["h3"] is "57", the object
                                    // is copied to "business7/resources/57.jpg". A file name
                                    // without a dot makes Substring throw, which rolls the submit
                                    // back.
                                    int slashName = fileKeyName.LastIndexOf('/');       // Remove the directory from the file-name.
                                    string fileName = fileKeyName.Substring(slashName + 1);
                                    int dot = fileName.IndexOf('.');
                                    string prefix = fileName.Substring(0, dot);
                                    string postfix = fileName.Substring(dot);
                                    object newName = value[prefix];
                                    if(newName != null)     // Only copy the result file if the requested name is returned.
                                    {
                                        string targetFileName = targetKeyName + "/" + newName.ToString() + postfix;
                                        CopyObjectRequest S3Copy = new CopyObjectRequest();
                                        S3Copy.SourceBucket = this.m_amazonResourceBucket;
                                        S3Copy.SourceKey = fileKeyName;
                                        S3Copy.DestinationBucket = this.m_amazonResourceBucket;
                                        S3Copy.DestinationKey = targetFileName;
                                        S3Copy.CannedACL = S3CannedACL.BucketOwnerFullControl;
                                        // The later assignment replaces the earlier one, so the
                                        // copies are made public-read.
                                        S3Copy.CannedACL = S3CannedACL.PublicRead;
                                        uploader.CopyObject(S3Copy);
                                    }
                                }

                                // A truncated listing is continued from NextMarker. Setting the
                                // request to null ends the loop.
                                if(S3Respond.IsTruncated)
                                    S3Request.Marker = S3Respond.NextMarker;
                                else
                                    S3Request = null;
                            } while(S3Request != null);

                            // Icons keep the same handle-based naming and move to the icons
                            // sub-prefix of the business resources.
                            localKeyName += "/icons";
                            targetKeyName += "/icons";
                            S3Request = new ListObjectsRequest();
                            S3Request.Prefix = localKeyName;
                            S3Request.BucketName = this.m_amazonResourceBucket;
                            do
                            {
                                ListObjectsResponse S3Respond = uploader.ListObjects(S3Request);
                                for(int i = 0; i < S3Respond.S3Objects.Count; ++i)
                                {
                                    string sourceFileKeyName = S3Respond.S3Objects[i].Key;
                                    int slashName = sourceFileKeyName.LastIndexOf('/');     // Remove the directory from the file-name.
                                    string fileName = sourceFileKeyName.Substring(slashName + 1);
                                    int dot = fileName.IndexOf('.');
                                    string prefix = fileName.Substring(0, dot);
                                    string postfix = fileName.Substring(dot);
                                    object newName = value[prefix];
                                    if(newName != null)     // Only copy the result file if the requested name is returned.
                                    {
                                        string destinationFileKeyName = targetKeyName + "/" + newName.ToString() + postfix;
                                        CopyObjectRequest S3Copy = new CopyObjectRequest();
                                        S3Copy.SourceBucket = this.m_amazonResourceBucket;
                                        S3Copy.SourceKey = sourceFileKeyName;
                                        S3Copy.DestinationBucket = this.m_amazonResourceBucket;
                                        S3Copy.DestinationKey = destinationFileKeyName;
                                        S3Copy.CannedACL = S3CannedACL.BucketOwnerFullControl;
                                        S3Copy.CannedACL = S3CannedACL.PublicRead;
                                        uploader.CopyObject(S3Copy);
                                    }
                                }

                                if(S3Respond.IsTruncated)
                                    S3Request.Marker = S3Respond.NextMarker;
                                else
                                    S3Request = null;
                            } while(S3Request != null);
                            // Each pass lists from the start of the prefix again. Deleted objects
                            // drop out of the next listing, so no marker is needed. A failure here
                            // is only logged, because the renamed copies already exist.
                            try
                            {
                                // the uploaded objects under the folder's prefix go, as the local folder does
                                ListObjectsRequest S3List = new ListObjectsRequest();
                                S3List.BucketName = this.m_amazonResourceBucket;
                                S3List.Prefix = string.Format(@"business{0}/{1}/new/resources", m_businessId, m_uploadFolder);
                                ListObjectsResponse S3Listed;
                                do
                                {
                                    S3Listed = uploader.ListObjects(S3List);
                                    foreach (S3Object S3Uploaded in S3Listed.S3Objects)
                                    {
                                        DeleteObjectRequest S3Delete = new DeleteObjectRequest();
                                        S3Delete.BucketName = this.m_amazonResourceBucket;
                                        S3Delete.Key = S3Uploaded.Key;
                                        uploader.DeleteObject(S3Delete);
                                    }
                                } while (S3Listed.IsTruncated);
                            }
                            catch(Exception e)
                            {
                                m_eventViewer.logException(e);
                            }
                            uploader.Dispose();
                        }
                        else
                        {
                            // Local mode moves files instead of copying them, so the staging
                            // folder is emptied as it goes.
                            string resourceDir = m_businessResourceDir + string.Format(@"\business{0}\resources", m_businessId);
                            string fileDir = m_businessResourceDir + string.Format(@"\business{0}\{1}\new\resources", m_businessId, m_uploadFolder);
                            // When nothing was uploaded there is no staging folder, and the file
                            // step is skipped.
                            if (Directory.Exists(fileDir))
                            {
                                if (!Directory.Exists(resourceDir))
                                {
                                    Directory.CreateDirectory(resourceDir);
                                }
                                // GetFiles lists only the top level, so the icons subfolder is
                                // handled in a separate pass below.
                                string[] filePaths = Directory.GetFiles(fileDir);
                                foreach (string filePath in filePaths)
                                {
                                    // Both separators are accepted so that the file name is
                                    // isolated whichever separator the path uses.
                                    int lastslash = filePath.LastIndexOfAny(new char[] { '\\', '/' });
                                    string fileName = filePath.Substring(lastslash + 1);
                                    int dot = fileName.IndexOf('.');
                                    string prefix = fileName.Substring(0, dot);
                                    string postfix = fileName.Substring(dot); // include the dot
                                    object newName = value[prefix];
                                    if (newName != null)
                                    {
                                        string targetFilePath = resourceDir + @"\" + newName.ToString() + postfix;
                                        try
                                        {
                                            // File.Move fails when the destination already exists,
                                            // so an older file with the same id is removed first.
                                            if(File.Exists(targetFilePath))
                                            {
                                                File.Delete(targetFilePath);
                                            }
                                            File.Move(filePath, targetFilePath);
                                            // Moved targets are recorded so that the catch below
                                            // can delete them if the submit rolls back.
                                            deletedFiles.Add(targetFilePath);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A single file that cannot be moved is logged, and
                                            // the remaining files are still processed.
                                            m_eventViewer.logException(ex);
                                        }
                                    }
                                }
                                fileDir += @"\icons";
                                resourceDir += @"\icons";
                                if (Directory.Exists(fileDir))
                                {
                                    filePaths = Directory.GetFiles(fileDir);
                                    foreach (string filePath in filePaths)
                                    {
                                        int lastslash = filePath.LastIndexOfAny(new char[] { '\\', '/' });
                                        string fileName = filePath.Substring(lastslash + 1);
                                        int dot = fileName.IndexOf('.');
                                        string prefix = fileName.Substring(0, dot);
                                        string postfix = fileName.Substring(dot); // include the dot
                                        object newName = value[prefix];
                                        if (newName != null)
                                        {
                                            string targetFilePath = resourceDir + @"\" + newName.ToString() + postfix;
                                            // Unlike the pass above, this move is not wrapped in a
                                            // try and does not remove an existing target. An
                                            // exception here reaches the outer catch and rolls
                                            // back the submit.
                                            File.Move(filePath, targetFilePath);
                                            deletedFiles.Add(targetFilePath);
                                        }
                                    }
                                }
                            }
                        }
                    }   // End-if (resource_id == idField)
                }

                // eventually commit data to online players as well as delete station shortly afterwards
                bool succeed = i_socketManager.updatePlayerCollection(i_businessId, addedStations, deletedStations, i_maxBusinessPlayers);
                // A false result raises LicensesException and rolls back. This includes a result
                // based on i_maxBusinessPlayers. When it succeeds, updateResources copies the
                // updated icons before the commit, so a failed S3 copy there also rolls back.
                if (!succeed)
                    throw new LicensesException();

                // update ez-layout-resources
                // upload/update/resources/icons directory contains the updated icon resources, which need to be copied to /resources/icons
                updateResources();
            }
            catch (Exception)
            {
                // delete the files
                foreach (string deletedFile in deletedFiles)
                {
                    // Each moved file is deleted separately, so one failure does not stop the
                    // others from being removed.
                    try
                    {
                        File.Delete(deletedFile);
                    }
                    catch (Exception ex)
                    {
                        this.m_eventViewer.logException(ex);
                    }
                }

                // removeUploadFolder is not reached on this path, so staged files that were not
                // moved are left in place.
                transaction.Rollback();
                throw;
            }
            transaction.Commit();
            // In local mode this deletes the whole staging folder. In S3 mode it does nothing,
            // because the staged objects under new/resources were deleted above.
            removeUploadFolder();

            // try to update adnetworks only after submit has been committed!
            if (m_adNetCustomerId != -1 && m_adNetCustomerToken != null)
            {
                // inform ad network about new access codes
                try
                {
                    // These calls run after the commit, so their failures cannot undo the submit.
                    // The label comes from the station name stored when the row was inserted.
                    foreach (int createdBranchStationId in addedStations)
                    {
                        WebClient wc = new WebClient();
                        string accessCodes = wc.DownloadString(string.Format("https://{0}/adNetTarget.ashx?command=createTarget&customerId={1}&customerToken={2}&targetLabel={3}",
                                m_adNetDomain,
                                m_adNetCustomerId,
                                m_adNetCustomerToken,
                                HttpUtility.UrlEncode((string)m_stationNames[createdBranchStationId]))
                        );

                        // retrieved data of form: {"targetId":3779}
                        System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        Dictionary<string, object> accessCodeValues = serializer.Deserialize<Dictionary<string, object>>(accessCodes);

                        // The serializer returns a number of this size boxed as an int, which the
                        // cast requires.
                        int targetId = (int)accessCodeValues["targetId"];

                        // (business_id,branch_station_id) is primary key for branch_stations
                        string cmd = string.Format("UPDATE branch_stations SET adnet_target_id={0} WHERE business_id={1} and branch_station_id={2}", targetId, m_businessId, createdBranchStationId);
                        // This update runs outside the committed transaction and is sent on its
                        // own.
                        GetData(cmd, i_connection);
                    }
                    foreach (int deletedBranchStationId in deletedStations)
                    {
                        // retrieve target id for branch station
                        string cmd = string.Format("SELECT * FROM branch_stations WHERE business_id={0} AND branch_station_id={1}", m_businessId, deletedBranchStationId);
                        DataSet ds = GetData(cmd, i_connection);
                        // A deleted station whose adnet_target_id is null is still reported, with
                        // the target id -1.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataRow drBranchStation = ds.Tables[0].Rows[0];
                            int adnetTargetId = drBranchStation["adnet_target_id"] is System.DBNull ? -1 : (int)drBranchStation["adnet_target_id"];
                            WebClient wc = new WebClient();
                            wc.DownloadString(string.Format("https://{0}/adNetTarget.ashx?command=deleteTarget&customerId={1}&customerToken={2}&targetId={3}",
                                m_adNetDomain,
                                m_adNetCustomerId,
                                m_adNetCustomerToken,
                                adnetTargetId)
                            );
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure stops the remaining notifications for this submit. It is only
                    // logged, and the committed data stays.
                    m_eventViewer.logException(e);
                }
            }



            // Only the Result element is returned, without an XML declaration.
            return (xmlResult.DocumentElement.OuterXml);
        }

        /// <summary>
        /// Copies the uploaded resource files to the icons folder.
        /// </summary>
        private void updateResources()
        {
            // Copies every file staged under update/resources/icons to the business icons location
            // and keeps its file name. No handle renaming happens here. Existing targets are
            // overwritten.
            if (m_amazonAccessKeyID != null)
            {
                IAmazonS3 uploader = new AmazonS3Client(m_amazonAccessKeyID, m_amazonSecretAccessKey);
                string iconKeyName = string.Format(@"business{0}/resources/icons", m_businessId);
                string localKeyName = string.Format(@"business{0}/{1}/update/resources/icons", m_businessId, m_uploadFolder);
                ListObjectsRequest S3Request = new ListObjectsRequest();
                S3Request.Prefix = localKeyName;
                S3Request.BucketName = this.m_amazonResourceBucket;
                do
                {
                    ListObjectsResponse S3Respond = uploader.ListObjects(S3Request);
                    for(int i = 0; i < S3Respond.S3Objects.Count; ++i)
                    {
                        string fileKeyName = S3Respond.S3Objects[i].Key;
                        int slashName = fileKeyName.LastIndexOf('/');       // Remove the directory from the file-name.
                        string fileName = fileKeyName.Substring(slashName + 1);
                        // Only the segment after the last slash is kept, so deeper staged paths
                        // are flattened into the icons folder.
                        string destinationFileKeyName = iconKeyName + "/" + fileName;
                        CopyObjectRequest S3Copy = new CopyObjectRequest();
                        S3Copy.SourceBucket = this.m_amazonResourceBucket;
                        S3Copy.SourceKey = fileKeyName;
                        S3Copy.DestinationBucket = this.m_amazonResourceBucket;
                        S3Copy.DestinationKey = destinationFileKeyName;
                        S3Copy.CannedACL = S3CannedACL.BucketOwnerFullControl;
                        S3Copy.CannedACL = S3CannedACL.PublicRead;
                        uploader.CopyObject(S3Copy);
                    }

                    if(S3Respond.IsTruncated)
                        S3Request.Marker = S3Respond.NextMarker;
                    else
                        S3Request = null;
                } while(S3Request != null);
            }
            else
            {
                string iconDir = m_businessResourceDir + string.Format(@"\business{0}\resources\icons", m_businessId);
                string fileDir = m_businessResourceDir + string.Format(@"\business{0}\{1}\update\resources\icons", m_businessId, m_uploadFolder);
                // The icons directory is created even when there is nothing to copy.
                if (!Directory.Exists(iconDir))
                {
                    Directory.CreateDirectory(iconDir);
                }
                if (Directory.Exists(fileDir))
                {
                    string[] filePaths = Directory.GetFiles(fileDir);
                    foreach (string filePath in filePaths)
                    {
                        int lastslash = filePath.LastIndexOfAny(new char[] { '\\', '/' });
                        string fileName = filePath.Substring(lastslash + 1);
                        string targetFilePath = iconDir + @"\" + fileName;
                        try
                        {
                            // Passing true overwrites an existing icon. A copy that fails is
                            // logged, and the loop continues.
                            File.Copy(filePath, targetFilePath, true);
                        }
                        catch (Exception ex)
                        {
                            m_eventViewer.logException(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes upload folder from file system.
        /// Folder is created during resource upload session.
        /// </summary>
        public void removeUploadFolder()
        {
            // Errors are logged rather than thrown, because this runs after the commit has already
            // succeeded.
            try
            {
                if (m_amazonAccessKeyID != null)
                {
                }
                else
                {
                    if (m_uploadFolder != null)
                    {
                        // The recursive delete removes both the new and the update staging trees
                        // for this instance.
                        string dirPath = m_businessResourceDir + string.Format(@"\business{0}\{1}", m_businessId, m_uploadFolder);
                        if (Directory.Exists(dirPath))
                        {
                            Directory.Delete(dirPath, true);
                        }
                        // Clearing the name makes later calls skip the delete.
                        m_uploadFolder = null;
                    }
                }
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }
        }

        // private methods

        /// <summary>
        /// Retrieves the next available item id and updates the DB id value.
        /// </summary>
        private int GetNextItemId(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction)
        {
            // Uses the last_item_id column of the business's globals row as the counter.
            return GetNextId(i_connection, i_transaction, "last_item_id");
        }

        /// <summary>
        /// Retrieves the next available resource id and updates the DB id value.
        /// </summary>
        private int GetNextResId(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction)
        {
            // Uses the last_res_id column of the business's globals row as the counter.
            return GetNextId(i_connection, i_transaction, "last_res_id");
        }

        /// <summary>
        /// Retrieves the next available id (of the field received) and updates the DB id value.
        /// </summary>
        /// <param name="i_connection">database connection</param>
        /// <param name="i_field">id field name</param>
        private int GetNextId(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction, string i_field)
        {
            // Reads the named counter column from this business's globals row, adds one, and
            // writes it back inside the same transaction. Example: a stored value of 41 returns 42
            // and stores 42. The row must exist and the column must hold an int, or the read
            // throws. getPrimaryId passes id field names here, so globals needs one column per
            // such field.
            string existingCommand = "";
            try
            {
                checkIdentifier(i_field);
                existingCommand = string.Format("SELECT {0} from globals where business_id='{1}'", i_field, m_businessId);
                DataSet ds = this.GetData(existingCommand, i_connection, i_transaction);

                int nextId = ((int)ds.Tables[0].Rows[0][i_field]) + 1;

                existingCommand = string.Format("UPDATE globals SET {0}='{1}' WHERE business_id='{2}'", i_field, nextId, m_businessId);
                this.GetData(existingCommand, i_connection, i_transaction);

                return nextId;
            }
            catch (Exception)
            {
                // The failing SQL text is logged before rethrowing. It stays empty when the
                // identifier check rejected the name.
                this.m_eventViewer.log(existingCommand, EventViewer.TYPE_WARN);
                throw;
            }
        }

        /// <summary>
        /// Ensures that a table or field name is a plain SQL identifier.
        /// </summary>
        private static string checkIdentifier(string i_name)
        {
            // The whole string must be a letter or underscore followed by letters, digits or
            // underscores. \A and \z also reject a trailing newline. "branch_stations" passes,
            // while "1col" or "a-b" throws ArgumentException. Returning the name lets callers use
            // the check inline.
            if (i_name == null || !Regex.IsMatch(i_name, @"\A[A-Za-z_][A-Za-z0-9_]*\z"))
                throw new ArgumentException("Invalid identifier: " + i_name);
            return i_name;
        }

        /// <summary>
        /// Retrieves the id (of the table field)
        /// </summary>
        private string getPrimaryId(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction, string i_primaryField, string i_hRecord)
        {
            // These two fields share the id counter and handle map of player_data_id and
            // timeline_id respectively.
            if (i_primaryField == "soft_keyboard_player_data_id")
            {
                i_primaryField = "player_data_id";
            }
            else if (i_primaryField == "kiosk_timeline_id")
            {
                i_primaryField = "timeline_id";
            }



            string id = null;
            if (m_tables[i_primaryField] == null) m_tables[i_primaryField] = new Hashtable();
            Hashtable recTable = (Hashtable)m_tables[i_primaryField];
            // A null handle always allocates a fresh id that is not remembered. A known handle
            // returns its stored id without a database call. Example: the first "h4" for
            // resource_id allocates "58", and every later "h4" gets "58".
            if (i_hRecord == null || recTable[i_hRecord] == null)
            {
                id = this.GetNextId(i_connection, i_transaction, i_primaryField).ToString();

                if (i_hRecord != null)
                    recTable[i_hRecord] = id;
            }
            else
            {
                id = (string)recTable[i_hRecord];
            }

            return id;
        }

        /// <summary>
        /// Fixes the real id values pointed to by the hash values.
        /// </summary>
        /// <param name="i_field">field name</param>
        /// <param name="i_value">field value</param>
        /// <returns>update field value</returns>
        private string fixDataIds(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction, string i_field, string i_value)
        {
            // XML-valued fields get their -1 placeholders replaced with ids resolved from handles,
            // and their handle attributes removed. event_value gets text placeholders rewritten.
            // Any other field, or an empty XML value, is returned unchanged.
            string newValue = i_value;

            try
            {
                if (i_field == "player_data_value" || i_field == "player_data" || i_field == "command_params")
                {
                    if (i_value != null && i_value != "")
                    {
                        XmlDocument xmlPlayerSrc = new XmlDocument();
                        xmlPlayerSrc.InnerXml = i_value;

                        // Layout
                        foreach (XmlElement elmResource in xmlPlayerSrc.DocumentElement.GetElementsByTagName("Resource"))
                        {
                            if (elmResource.Attributes["resource"] != null && elmResource.Attributes["resource"].Value == "-1" && elmResource.Attributes["hResource"] != null)
                            {
                                elmResource.Attributes["resource"].Value = this.getPrimaryId(i_connection, i_transaction, "resource_id", elmResource.Attributes["hResource"].Value);
                            }
                            // The handle attribute is removed even when no replacement was needed,
                            // so no handle attributes are stored.
                            elmResource.Attributes.RemoveNamedItem("hResource");
                        }

                        // Player Src
                        foreach (XmlElement elmPlayer in xmlPlayerSrc.GetElementsByTagName("Player"))
                        {
                            if (elmPlayer.Attributes["src"] != null && elmPlayer.Attributes["src"].Value == "-1" && elmPlayer.Attributes["hDataSrc"] != null)
                            {
                                elmPlayer.Attributes["src"].Value = this.getPrimaryId(i_connection, i_transaction, "player_data_id", elmPlayer.Attributes["hDataSrc"].Value);
                            }
                            elmPlayer.Attributes.RemoveNamedItem("hDataSrc");
                        }

                        // Category List
                        foreach (XmlElement elmCategory in xmlPlayerSrc.GetElementsByTagName("Category"))
                        {
                            if (elmCategory.Attributes["id"] != null && elmCategory.Attributes["id"].Value == "-1" && elmCategory.Attributes["handle"] != null)
                            {
                                // Categories use a plain "id" and "handle" pair, resolved through
                                // the category_value_id map.
                                elmCategory.Attributes["id"].Value = this.getPrimaryId(i_connection, i_transaction, "category_value_id", elmCategory.Attributes["handle"].Value);
                            }
                            elmCategory.Attributes.RemoveNamedItem("handle");
                        }

                        // Local AD Content List
                        foreach (XmlElement elmAdLocalContent in xmlPlayerSrc.GetElementsByTagName("AdLocalContent"))
                        {
                            if (elmAdLocalContent.Attributes["id"] != null && elmAdLocalContent.Attributes["id"].Value == "-1" && elmAdLocalContent.Attributes["handle"] != null)
                            {
                                elmAdLocalContent.Attributes["id"].Value = this.getPrimaryId(i_connection, i_transaction, "ad_local_content_id", elmAdLocalContent.Attributes["handle"].Value);
                            }
                            elmAdLocalContent.Attributes.RemoveNamedItem("handle");
                        }

                        // Serializing the document element drops any XML declaration the original
                        // value had.
                        newValue = xmlPlayerSrc.DocumentElement.OuterXml;
                    }
                }
                else if (i_field == "event_value")
                {
                    int Pos1 = 0;
                    int Pos2 = 0;
                    while (true)
                    {
                        // Example: [x="$hResource.h9"] with h9 resolved to 61 becomes
                        // [x="$resource.61"]. The handle is the text between the 11-character
                        // marker and the next double quote.
                        Pos1 = newValue.IndexOf("$hResource.", Pos1);
                        if (Pos1 == -1)
                        {
                            break;
                        }

                        Pos2 = newValue.IndexOf("\"", Pos1);
                        if (Pos2 == -1)
                        {
                            // A marker with no closing quote ends the scan, and the rest of the
                            // value is left as it is.
                            break;
                        }

                        string hResource = newValue.Substring(Pos1 + 11, Pos2 - Pos1 - 11);
                        string realResourceId = this.getPrimaryId(i_connection, i_transaction, "resource_id", hResource);
                        newValue = newValue.Substring(0, Pos1) + "$resource." + realResourceId + newValue.Substring(Pos2);

                        // Moving past the inserted text stops the scan from finding the same
                        // position again.
                        Pos1 += ("$resource." + realResourceId).Length;
                    }
                }
            }
            catch (Exception)
            {
                // Logs the field name and the unchanged input value before rethrowing to the
                // caller.
                this.m_eventViewer.log("Fail in fixDataIds\n" + i_field + "\n" + i_value, EventViewer.TYPE_ERROR);
                throw;
            }

            return newValue;
        }

        /// <summary>
        /// Updates the received XML object (table) to the DB.
        /// </summary>
        /// <param name="i_connection">database connection</param>
        /// <param name="i_privilege">user privilege</param>
        /// <param name="i_changelistId">changelist id</param>
        /// <param name="i_elmTable">table element</param>
        private void updateTable(SocketManager i_socketManager, NpgsqlConnection i_connection, NpgsqlTransaction i_transaction, Privilege i_privilege, int i_changelistId, XmlElement i_elmTable, ArrayList i_deletedStations)
        {
            // Expects a table element with a name attribute, a Fields list whose first child names
            // the primary key, and optional Update, New and Delete row lists processed in that
            // order. Row children line up with the Fields children by position. A row attribute
            // named after a field holds a handle for resolving a -1 value in that field.
            string existingCommand = "";
            try
            {
                // A missing name attribute throws here, which is logged and rethrown.
                string table = checkIdentifier(i_elmTable.Attributes["name"].Value);

                XmlElement elmFields = i_elmTable["Fields"];
                XmlElement elmUpdates = i_elmTable["Update"];
                XmlElement elmAdds = i_elmTable["New"];
                XmlElement elmDeletes = i_elmTable["Delete"];

                // UPDATE
                if (elmUpdates != null)
                {
                    // privilege check
                    if (i_privilege != null)
                    {
                        // The check runs before any row is written, and a refusal rolls back the
                        // whole submit.
                        if (!i_privilege.canUpdateRecord(table))
                        {
                            throw new PrivilegeException(string.Format("User does not have privilege to update table {0}", table));
                        }
                    }

                    foreach (XmlElement elmUpdate in elmUpdates)
                    {
                        // business_id is set on every update, so the SET list is never empty and
                        // each later field can follow a comma.
                        existingCommand = "UPDATE " + table + " SET business_id='" + m_businessId.ToString() + "', ";

                        // go thru the fields (except field 0)
                        int count = elmFields.ChildNodes.Count;
                        // Index 0 is the primary key, and it is used in the WHERE clause instead.
                        for (int i = 1; i < count; ++i)
                        {
                            string fieldName = checkIdentifier(elmFields.ChildNodes[i].InnerText);
                            string fieldValue;
                            // Without a handle attribute, changelist_id and change_type are
                            // forced, and other fields use their inner markup so XML-valued fields
                            // keep their tags. With a handle attribute, a -1 text value is
                            // replaced by the resolved id.
                            if (elmUpdate.Attributes[fieldName] == null)
                            {
                                if (fieldName == "changelist_id")
                                {
                                    fieldValue = i_changelistId.ToString();
                                }
                                else if (fieldName == "change_type")
                                {
                                    fieldValue = ((int)AdminEngineHelper.ChangeType.UPDATE).ToString();
                                }
                                else
                                {
                                    fieldValue = elmUpdate.ChildNodes[i].InnerXml;
                                    fieldValue = this.fixDataIds(i_connection, i_transaction, fieldName, fieldValue);
                                }
                            }
                            else
                            {
                                fieldValue = elmUpdate.ChildNodes[i].InnerText;
                                if (fieldValue == "-1")
                                {
                                    fieldValue = this.getPrimaryId(i_connection, i_transaction, fieldName, elmUpdate.Attributes[fieldName].Value);
                                }
                            }

                            // The literal text "null" becomes SQL NULL. Any other value is quoted,
                            // with single quotes doubled; for example O'Brien becomes 'O''Brien'.
                            if (fieldValue != "null")
                            {
                                existingCommand += fieldName + "='" + fieldValue.Replace("'", "''") + "'";
                            }
                            else
                            {
                                existingCommand += fieldName + "=" + fieldValue;
                            }

                            if (i < count - 1)
                                existingCommand += ", ";
                        }

                        string pkey = checkIdentifier(elmFields.ChildNodes[0].InnerText);
                        try
                        {
                            // For tables other than branch_stations, the handle attribute of an
                            // updated row is mapped to its existing id, so the Result lists it. A
                            // row without that attribute throws here, and the error is logged
                            // while the update still runs.
                            if (table != "branch_stations")
                            {
                                string key = elmUpdate.ChildNodes[0].InnerXml;
                                string value = elmUpdate.Attributes[pkey].Value;
                                if (m_tables[pkey] == null) m_tables[pkey] = new Hashtable();
                                Hashtable pkeyTable = (Hashtable)m_tables[pkey];
                                pkeyTable[value] = key;
                            }
                        }
                        catch (Exception ex)
                        {
                            this.m_eventViewer.log("Search and Replace", EventViewer.TYPE_ERROR);
                            this.m_eventViewer.logException(ex);
                        }
                        existingCommand += string.Format(" WHERE business_id='{0}' AND {1}='{2}'", m_businessId, pkey, elmUpdate.ChildNodes[0].InnerText.Replace("'", "''"));
                        GetData(existingCommand, i_connection, i_transaction);
                    }
                }

                // NEW
                if (elmAdds != null)
                {
                    // privilege check
                    if (i_privilege != null)
                    {
                        if (!i_privilege.canAddRecord(table))
                        {
                            throw new PrivilegeException(string.Format("User does not have privilege to add records in table {0}", table));
                        }
                    }

                    // Each New row is inserted with business_id and its primary key first, then
                    // the remaining fields in Fields order.
                    foreach (XmlElement elmAdd in elmAdds)
                    {
                        string primaryField = checkIdentifier(elmFields.ChildNodes[0].InnerText);
                        string primaryValue = elmAdd.ChildNodes[0].InnerXml;

                        // A -1 primary key needs a handle attribute named after the field. Without
                        // one, .Value throws and the submit rolls back.
                        if (primaryValue == "-1")
                        {
                            primaryValue = this.getPrimaryId(i_connection, i_transaction, primaryField, elmAdd.Attributes[primaryField].Value);
                        }

                        string fields = "business_id, " + primaryField;
                        string values = "'" + m_businessId.ToString() + "', '" + primaryValue.Replace("'", "''") + "'";
                        int count = elmFields.ChildNodes.Count;
                        for (int i = 1; i < count; ++i)
                        {
                            string fieldName = checkIdentifier(elmFields.ChildNodes[i].InnerText);
                            string fieldValue;
                            if (elmAdd.Attributes[fieldName] == null)
                            {
                                if (fieldName == "changelist_id")
                                {
                                    fieldValue = i_changelistId.ToString();
                                }
                                else if (fieldName == "change_type")
                                {
                                    fieldValue = ((int)AdminEngineHelper.ChangeType.NEW).ToString();
                                }
                                else
                                {
                                    fieldValue = elmAdd.ChildNodes[i].InnerXml;
                                    fieldValue = this.fixDataIds(i_connection, i_transaction, fieldName, fieldValue);
                                }
                            }
                            else
                            {
                                fieldValue = elmAdd.ChildNodes[i].InnerText;
                                if (fieldValue == "-1")
                                {
                                    string key = fieldName;
                                    // A pk attribute on the Fields entry names the counter and
                                    // handle map to use. Example: a field parent_id with
                                    // pk="player_data_id" resolves its handle through the
                                    // player_data_id map.
                                    XmlAttribute pkattribute = elmFields.ChildNodes[i].Attributes["pk"];
                                    key = pkattribute != null ? pkattribute.Value : fieldName;
                                    fieldValue = this.getPrimaryId(i_connection, i_transaction, key, elmAdd.Attributes[fieldName].Value);
                                }
                            }

                            fields += ", " + fieldName;
                            if (fieldValue != "null")
                                values += ", '" + fieldValue.Replace("'", "''") + "'";
                            else
                                values += ", " + fieldValue;
                        }

                        existingCommand = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, fields, values);

                        this.GetData(existingCommand, i_connection, i_transaction);

                        if (table == "branch_stations")
                        {
                            // The station name is read from the sixth child of the row. It is kept
                            // for the ad network createTarget call after the commit.
                            m_stationNames[Convert.ToInt32(primaryValue)] = elmAdd.ChildNodes[5].InnerText;
                        }
                    }
                }

                // DELETE
                if (elmDeletes != null)
                {
                    // privilege check
                    if (i_privilege != null)
                    {
                        if (!i_privilege.canDeleteRecord(table))
                        {
                            throw new PrivilegeException(string.Format("User does not have privilege to delete records from table {0}", table));
                        }
                    }

                    foreach (XmlElement elmDelete in elmDeletes)
                    {
                        // Every Delete row carries its id in a pk attribute. It is parsed as an
                        // int for every table, so a non-numeric id throws.
                        string pk = elmDelete.Attributes["pk"].Value;
                        int branchStationId = System.Convert.ToInt32(pk);
                        // When the socket manager refuses the deletion, the row is left unchanged
                        // and no error is raised.
                        if (table == "branch_stations" && !i_socketManager.allowDeleteStation(m_businessId, branchStationId))
                        {
                            // delete will cause too many stations; let kiosk know to retry
                        }
                        else
                        {
                            // Rows are marked deleted with change_type 3 and the changelist id
                            // rather than being removed.
                            existingCommand = string.Format("UPDATE {0} SET changelist_id='{1}', change_type='3' WHERE business_id='{2}' AND {3}='{4}'", table, i_changelistId, m_businessId, checkIdentifier(elmFields.ChildNodes[0].InnerText), branchStationId);

                            this.GetData(existingCommand, i_connection, i_transaction);

                            if (table == "branch_stations")
                            {
                                i_deletedStations.Add(branchStationId);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Logs the last SQL text that was built. This may come from an earlier row than
                // the one that failed.
                this.m_eventViewer.log("Error in command:\n" + existingCommand, EventViewer.TYPE_ERROR);
                throw;
            }
        }

        /// <summary> Amazon upload policy </summary>
        /// <returns>always null</returns>
        public string GetAmazonPolicy()
        {
            // Always returns null.
            return null;
        }

        /// <summary>
        /// Uploads snapshot of a player to admin engine.
        /// </summary>
        /// <param name="i_folderType">folder type</param>
        /// <param name="i_tableName">table name</param>
        /// <param name="i_group">group folder</param>
        /// <param name="i_fileName">snapshot file name</param>
        /// <param name="i_data">image data</param>
        /// <returns>true on success</returns>
        public bool UploadSnapshot(string i_folderType, string i_tableName, string i_group, string i_fileName, byte[] i_data)
        {
            if (m_amazonAccessKeyID != null)
            {
                string keyName = string.Format(@"business{0}/{1}/{2}/{3}/{4}/{5}", businessId, m_uploadFolder, i_folderType, i_tableName, i_group, i_fileName);

                TransferUtility S3Util = new TransferUtility(m_amazonAccessKeyID, m_amazonSecretAccessKey);
                TransferUtilityUploadRequest S3Request = new TransferUtilityUploadRequest();
                MemoryStream memoryStream = new MemoryStream();
                BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
                // Writing a byte array through BinaryWriter adds no length prefix, so the stream
                // holds exactly the image bytes.
                binaryWriter.Write(i_data);
                // The stream is rewound so that the upload reads from the first byte.
                memoryStream.Position = 0;
                S3Request.InputStream = memoryStream;
                S3Request.BucketName = this.m_amazonResourceBucket;
                S3Request.Key = keyName;
                S3Request.Headers["x-amz-acl"] = "public-read";
                S3Util.Upload(S3Request);
                S3Util.Dispose();
                binaryWriter.Close();
                memoryStream.Close();
            }
            else
            {
                string keyName = string.Format(@"{0}\business{1}\{2}\{3}\{4}\{5}", m_businessResourceDir, m_businessId, m_uploadFolder, i_folderType, i_tableName, i_group);
                // CreateDirectory builds the whole chain and does nothing when it already exists.
                Directory.CreateDirectory(keyName);

                // FileMode.Create replaces an existing snapshot that has the same name.
                FileStream fileStream = new FileStream(keyName + @"\" + i_fileName, FileMode.Create);
                BinaryWriter binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(i_data);
                binaryWriter.Close();
                fileStream.Close();
            }
            return true;
        }

        /// <summary>
        /// The stream, the writer and the progress value are shared by UploadResource and its
        /// callbacks. A second call replaces them.
        /// </summary>
        private MemoryStream m_memoryStream;
        private BinaryWriter m_binaryWriter;
        private int m_percentDone;

        public void UploadResource(string i_url, string i_fileName, bool i_async)
        {
            if (m_amazonAccessKeyID != null)
            {
                WebClient wc = new WebClient();
                // The whole file is held in memory before the upload starts.
                byte[] data = wc.DownloadData(i_url);
                string localFileName = string.Format("business{0}/{1}/new/resources/{2}", m_businessId, m_uploadFolder, i_fileName);
                // Progress restarts at 0 for each S3 upload.
                m_percentDone = 0;

                m_memoryStream = new MemoryStream();
                m_binaryWriter = new BinaryWriter(m_memoryStream);
                m_binaryWriter.Write(data);
                m_memoryStream.Position = 0;

                // the transfer utility is disposed once its upload has ended
                TransferUtility S3Util = new TransferUtility(m_amazonAccessKeyID, m_amazonSecretAccessKey);
                {
                    TransferUtilityUploadRequest S3Request = new TransferUtilityUploadRequest();
                    S3Request.InputStream = m_memoryStream;
                    S3Request.BucketName = this.m_amazonResourceBucket;
                    S3Request.Key = localFileName;
                    S3Request.Headers["x-amz-acl"] = "public-read";
                    // The handler records intermediate percentages only.
                    S3Request.UploadProgressEvent +=
                        new EventHandler<UploadProgressArgs>
                            (OnUploadProgressEvent);

                    // Save to Amazon S3 at the specified directory.
                    if (i_async)
                    {
                        // In async mode the method returns immediately. The first continuation
                        // closes the streams and sets progress to 100, and the second disposes the
                        // utility.
                        S3Util.UploadAsync(S3Request).ContinueWith(new Action<Task>(onUploadComplete)).ContinueWith((i_task) => S3Util.Dispose());
                    }
                    else
                    {
                        S3Util.Upload(S3Request);
                        // The synchronous path runs the same completion step directly, with no
                        // task.
                        onUploadComplete(null);
                        S3Util.Dispose();
                    }
                }
            }
            else
            {
                // Local mode downloads straight into the staging folder and has no intermediate
                // progress.
                WebClient wc = new WebClient();
                string localFileDirectory = string.Format(@"{0}\business{1}\{2}\new\resources\", m_businessResourceDir, m_businessId, m_uploadFolder);
                if (!Directory.Exists(localFileDirectory)) Directory.CreateDirectory(localFileDirectory);

                string localFileName = localFileDirectory + i_fileName;
                wc.DownloadFile(i_url, localFileName);

                // Progress jumps from its previous value to 100 once DownloadFile returns.
                m_percentDone = 100;
            }
        }

        private void OnUploadProgressEvent(object sender, UploadProgressArgs e)
        {
            // 100 is left for onUploadComplete, so a caller sees 100 only after the streams are
            // closed.
            if (e.PercentDone < 100)
            {
                m_percentDone = e.PercentDone;
            }
        }

        /// <summary>
        /// Closes the shared writer and stream and marks the upload complete.
        /// </summary>
        private void onUploadComplete(IAsyncResult result)
        {
            m_binaryWriter.Close();
            m_memoryStream.Close();
            this.m_percentDone = 100;
        }

        /// <summary>
        /// Reports 0 to 100 for the most recent UploadResource call on this instance.
        /// </summary>
        public int getUploadProgress()
        {
            return m_percentDone;
        }

        /// <summary>
        /// Has an empty body, so calling it changes nothing on this instance.
        /// </summary>
        public void keepSession()
        {
        }
    }
}
