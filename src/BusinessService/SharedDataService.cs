/*
 * Serves searches over PostgreSQL resource and scene tables as XML web methods. The constructor
 * reads the database password from the registry under HKLM SOFTWARE, and builds the master service
 * URL from the config held by the UniKey object in application state. Each web method opens its
 * own connection, fills a DataSet with one query, and closes the connection. It then turns each
 * row into a child element of a new Result root, and returns null if any step throws. Scene
 * searches also call the master LoginService to learn which businesses are lite, and drop the
 * scenes of businesses that are not.
 */
using Microsoft.Win32;
using Npgsql;
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Xml;

namespace BusinessService
{
    /// <summary>
    /// Public resources and scenes of the businesses, and the resources and scenes of one business.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class SharedDataService : System.Web.Services.WebService
    {
        /// <summary>
        /// Taken from application state in the constructor; only its xmlConfig is read here, to
        /// find the master website's domain.
        /// </summary>
        private UniKey m_uniKey;

        /// <summary>
        /// Base URL of the master web services, ending in "/WebService/"; getSharedScene appends
        /// the .asmx file name to it.
        /// </summary>
        private string m_masterUrl;

        /// <summary>
        /// Read once per instance and concatenated into every connection string this class builds.
        /// </summary>
        private string m_postgresPassword;

        public SharedDataService()
        {
            // Registry.OpenSubKey returns null when a key is absent, so a missing key in this
            // chain makes the next call throw and the service cannot be constructed.
            RegistryKey rkController = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
            RegistryKey rkApp = rkController.OpenSubKey("VelveTra");
            RegistryKey rkPostgres = rkApp.OpenSubKey("Postgres");
            m_postgresPassword = (string) rkPostgres.GetValue("password");

            // The as cast yields null if the application entry is missing or of another type, and
            // the next line then throws.
            m_uniKey = Application["uniKey"] as UniKey;

            XmlElement eleMaster = (m_uniKey.xmlConfig.SelectSingleNode("Master/Website") as XmlElement);
            m_masterUrl = string.Format("http://{0}/WebService/", eleMaster.Attributes["domain"].Value);
        }

        [WebMethod]
        public XmlElement GetSharedResources(string i_search)
        {
            // The shared searches take the database name from AppSettings, while the per-business
            // methods below use a fixed name.
            string dataBaseName = ConfigurationManager.AppSettings["dataBaseName"];

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateElement("Result"));

            // The search text is bound as the @search parameter rather than concatenated into the
            // SQL.
            string sql = "SELECT * FROM resources WHERE change_type!=3 AND resource_public=True AND resource_name LIKE @search";


            string connectionString = "Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Database="+ dataBaseName + ";" + "Encoding=UTF8";

            NpgsqlConnection connection = null;
            try
            {
                connection = new NpgsqlConnection(connectionString);
                connection.Open();
            }
            catch (Exception e)
            {
                // An open failure returns null without logging.
                return null;
            }
            DataSet sourceData = null;
            try
            {
                sourceData = new DataSet();

                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder cb = new NpgsqlCommandBuilder(adapter);
                adapter.SelectCommand = new NpgsqlCommand(sql, connection);
                // "news" becomes "%news%", a substring match. Empty or null i_search gives "%%",
                // which matches every non-null name.
                adapter.SelectCommand.Parameters.AddWithValue("search", "%" + i_search + "%");
                adapter.Fill(sourceData);
            }
            catch (Exception e)
            {
                return null;
            }
            finally
            {
                // Runs whether Fill succeeds or throws; connection is non-null here because Open
                // already succeeded.
                connection.Close();
            }

            try
            {
                foreach (DataRow dr in sourceData.Tables[0].Rows) //loop though the result set
                {
                    XmlElement eleResource = xmlDoc.CreateElement("Resource");
                    xmlDoc.DocumentElement.AppendChild(eleResource);

                    // A DBNull column turns into an empty attribute value through ToString.
                    eleResource.SetAttribute("businessId", dr["business_id"].ToString());
                    eleResource.SetAttribute("resourceId", dr["resource_id"].ToString());
                    eleResource.SetAttribute("resourceType", dr["resource_type"].ToString());
                    eleResource.SetAttribute("defaultPlayer", dr["default_player"].ToString());
                    eleResource.SetAttribute("resourceName", dr["resource_name"].ToString());
                    eleResource.SetAttribute("treePath", dr["tree_path"].ToString());
                }

                return xmlDoc.DocumentElement;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns matching scenes from every business, whether or not it is lite.
        /// </summary>
        [WebMethod]
        public XmlElement GetSharedSceneList(string i_search)
        {
            return getSharedScene(i_search, false);
        }

        /// <summary>
        /// Returns matching scenes only from businesses that the master service reports with
        /// lite="1".
        /// </summary>
        [WebMethod]
        public XmlElement GetSharedSceneLite(string i_search)
        {
            return getSharedScene(i_search, true);
        }

        /// <summary>
        /// Scene rows whose XML value contains i_search are first built into detached PlayerData
        /// elements, while the distinct business ids are collected. The master is then asked about
        /// those businesses, and in lite mode the ones not marked lite are flagged false. Last,
        /// only the elements whose business is still true are appended to the result.
        /// </summary>
        private XmlElement getSharedScene(string i_search, bool i_lite)
        {

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateElement("Result"));

            string dataBaseName = ConfigurationManager.AppSettings["dataBaseName"];
            string sql = "SELECT * FROM player_data WHERE change_type!=3 AND player_data_public=True AND player_data_value LIKE @search";

            string connectionString = "Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Database=" + dataBaseName + ";" + "Encoding=UTF8";

            NpgsqlConnection connection = null;
            try
            {
                 connection = new NpgsqlConnection(connectionString);
                 connection.Open();
            }
            catch (Exception e)
            {
                return null;
            }
            DataSet sourceData = null;
            try
            {
                sourceData = new DataSet();

                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder cb = new NpgsqlCommandBuilder(adapter);
                adapter.SelectCommand = new NpgsqlCommand(sql, connection);
                adapter.SelectCommand.Parameters.AddWithValue("search", "%" + i_search + "%");
                adapter.Fill(sourceData);
            }
            catch (Exception e)
            {
                (Application["eventViewer"] as EventViewer).logException(e);
                // Unlike a failure to open, a query failure is logged through the EventViewer kept
                // in application state.
                return null;
            }
            finally
            {
                connection.Close();
            }

            try
            {
                // The elements stay detached so that the filtering after the master call can leave
                // some of them out.
                ArrayList playerDataList = new ArrayList();
                // Maps a business id to a boxed bool; an absent key reads as null, which marks the
                // first time a business is seen. Rows from businesses 5, 7, 5 give customerIdList
                // "5,7", and both ids map to true.
                Hashtable businessIncluded = new Hashtable();
                string customerIdList = "";
                foreach (DataRow dr in sourceData.Tables[0].Rows) //loop though the result set
                {
                    // The direct cast expects business_id to come back as an int; any other type
                    // throws, and the method returns null.
                    int businessId = (int) dr["business_id"];
                    XmlElement xmlElement = xmlDoc.CreateElement("PlayerData");
                    playerDataList.Add(xmlElement);

                    if(businessIncluded[businessId]==null)
                    {
                        businessIncluded[businessId] = true;
                        if (customerIdList!="")
                            customerIdList+=",";
                        customerIdList += businessId.ToString();
                    }
                        

                    xmlElement.SetAttribute("businessId", dr["business_id"].ToString());
                    xmlElement.SetAttribute("playerDataId", dr["player_data_id"].ToString());
                    xmlElement.SetAttribute("treePath", dr["tree_path"].ToString());

                    string sourceCode = (dr["source_code"] is System.DBNull) ? "" : dr["source_code"].ToString();

                    xmlElement.SetAttribute("sourceCode", sourceCode);

                    XmlElement eleWrapper = xmlDoc.CreateElement("PlayerWrapper");
                    // Parsing the stored value as the wrapper's inner XML lets the label come from
                    // its first child element. Malformed XML throws here and makes the whole call
                    // return null.
                    eleWrapper.InnerXml = dr["player_data_value"].ToString();

                    XmlElement elePlayer = eleWrapper.FirstChild as XmlElement;
                    // If the first child is text or a comment rather than an element, the label is
                    // empty.
                    string label = elePlayer == null ? "" : elePlayer.GetAttribute("label") ;
                    xmlElement.SetAttribute("label", label);

                }

                //get a list of customers
                MasterService.LoginService service = new MasterService.LoginService();
                service.Url = m_masterUrl + "LoginService.asmx";
                // Sends the comma-separated ids collected above. Each child of the reply is read
                // for its id and lite attributes.
                XmlElement eleCustomerList = service.GetCustomersInfo(customerIdList);

                //select lites only
                foreach(XmlElement eleBusiness in eleCustomerList.ChildNodes)
                {
                    int businessId = Convert.ToInt32(eleBusiness.GetAttribute("id"));
                    bool lite = eleBusiness.GetAttribute("lite") == "1";
                    // This runs only in lite mode, so in list mode every collected business stays
                    // true and all scenes are kept.
                    if(i_lite && !lite)
                        businessIncluded[businessId] = false;
                        
                }


                //remove from the export scene list the ones that are not lite
                foreach (XmlElement ele in playerDataList)
                {
                    int businessId = Convert.ToInt32(ele.GetAttribute("businessId"));
                    // Every id in the table was set to true while reading rows, so the unboxing
                    // finds a bool unless the master reply flipped it to false.
                    if((bool)businessIncluded[businessId])
                    {
                        xmlDoc.DocumentElement.AppendChild(ele);
                    }
                }

                return xmlDoc.DocumentElement;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        [WebMethod]
        public XmlElement GetBusinessResources(int i_businessId)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateElement("Result"));
            xmlDoc.DocumentElement.SetAttribute("businessId", i_businessId.ToString());

            // i_businessId is an int, so the formatted SQL holds only digits and an optional minus
            // sign at that spot.
            string sql = string.Format("SELECT * FROM resources WHERE business_id={0}  and change_type!=3 and (shortcut is null or shortcut=false)", i_businessId);

            // This per-business query always uses a fixed database name, not the AppSettings
            // value.
            string connectionString = "Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Database=VelveTra_BusinessesA;" + "Encoding=UTF8";

            NpgsqlConnection connection = null;
            try
            {
                connection = new NpgsqlConnection(connectionString);
                connection.Open();
            }
            catch (Exception e)
            {
                return null;
            }
            DataSet sourceData = null;
            try
            {
                sourceData = new DataSet();

                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder cb = new NpgsqlCommandBuilder(adapter);
                adapter.SelectCommand = new NpgsqlCommand(sql, connection);
                adapter.Fill(sourceData);
            }
            catch (Exception e)
            {
                (Application["eventViewer"] as EventViewer).logException(e);
                return null;
            }
            finally
            {
                connection.Close();
            }

            try
            {

                foreach (DataRow dr in sourceData.Tables[0].Rows) //loop though the result set
                {
                    XmlElement eleResource = xmlDoc.CreateElement("Resource");
                    xmlDoc.DocumentElement.AppendChild(eleResource);

                    eleResource.SetAttribute("resourceId", dr["resource_id"].ToString());
                    eleResource.SetAttribute("resourceType", dr["resource_type"].ToString());
                    eleResource.SetAttribute("defaultPlayer", dr["default_player"].ToString());
                    eleResource.SetAttribute("resourceName", dr["resource_name"].ToString());
                    eleResource.SetAttribute("treePath", dr["tree_path"].ToString());
                }

                return xmlDoc.DocumentElement;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        [WebMethod]
        public XmlElement GetBusinessScenes(int i_businessId)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateElement("Result"));
            xmlDoc.DocumentElement.SetAttribute("businessId", i_businessId.ToString());

            string sql = string.Format("SELECT * FROM player_data WHERE business_id={0}  and change_type!=3", i_businessId);


            string connectionString = "Server=localhost;User Id=postgres;Password=" + m_postgresPassword + ";Database=VelveTra_BusinessesA;" + "Encoding=UTF8";

            NpgsqlConnection connection = null;
            try
            {
                 connection = new NpgsqlConnection(connectionString);
                 connection.Open();
            }
            catch (Exception e)
            {
                return null;
            }
            DataSet sourceData = null;
            try
            {
                sourceData = new DataSet();

                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter();
                NpgsqlCommandBuilder cb = new NpgsqlCommandBuilder(adapter);
                adapter.SelectCommand = new NpgsqlCommand(sql, connection);
                adapter.Fill(sourceData);
            }
            catch (Exception e)
            {
                (Application["eventViewer"] as EventViewer).logException(e);
                return null;
            }
            finally
            {
                connection.Close();
            }

            try
            {
                foreach (DataRow dr in sourceData.Tables[0].Rows) //loop though the result set
                {
                    XmlElement eleResource = xmlDoc.CreateElement("Scene");
                    xmlDoc.DocumentElement.AppendChild(eleResource);

                    eleResource.SetAttribute("id", dr["player_data_id"].ToString());
                    eleResource.SetAttribute("treePath", dr["tree_path"].ToString());
                    string text = dr["player_data_value"].ToString();
                    // The value "<a/>" gives UTF-8 bytes 3C 61 2F 3E, which encode as "PGEvPg==".
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    string base64 = Convert.ToBase64String(bytes);
                    if (base64 != null)
                        eleResource.InnerText =  base64;
                }

                return xmlDoc.DocumentElement;
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }
}
