using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Amazon.S3;
using Amazon.S3.Model;
using BusinessService;
using Npgsql;
using SocketNamespace;
using Xunit;

namespace BusinessService.Tests
{
    // The licensed jobs behind UniKey.IsPresent(), through the classes that the web methods call,
    // created as Global creates them. The in-process SocketManager listens on 127.0.0.2.
    public class LicensedTests
    {
        private const int BUSINESS = 1050;
        private const string DB = "VelveTra_BusinessesA";
        private static Lazy<LicensedTests> m_shared = new Lazy<LicensedTests>(() => new LicensedTests(0));
        private string m_resourceDir;
        private HttpApplicationState m_application;
        private TransactionManager m_transactionManager;
        private SocketManager m_socketManager;

        public LicensedTests()
        {
            LicensedTests shared = m_shared.Value;
            m_resourceDir = shared.m_resourceDir;
            m_application = shared.m_application;
            m_transactionManager = shared.m_transactionManager;
            m_socketManager = shared.m_socketManager;
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.2/", ""), new HttpResponse(TextWriter.Null));
        }

        private LicensedTests(int i_shared)
        {
            DateTime started = Service.started;
            foreach (string table in Service.query("SELECT table_name FROM information_schema.columns WHERE column_name='business_id' AND table_schema='public'"))
            {
                Service.sql("DELETE FROM " + table + " WHERE business_id >= 1050 AND business_id < 1070");
            }
            foreach (int business in new int[] { 1050, 1054 })
            {
                Service.sql("INSERT INTO globals (business_id, changelist_id, resource_id, branch_station_id) VALUES (@b, 2, 10, 0)", "b", business);
                Service.sql("INSERT INTO changelists (business_id, changelist_id) VALUES (@b, 1), (@b, 2)", "b", business);
                Service.sql("INSERT INTO resources (business_id, resource_id, changelist_id, change_type, resource_name) VALUES (@b, 1, 1, 1, 'One'), (@b, 2, 2, 3, 'Gone'), (@b, 3, 2, 2, 'Three')", "b", business);
            }
            foreach (int business in new int[] { 1051, 1055, 1056, 1057, 1058, 1060, 1061 })
            {
                Service.sql("INSERT INTO globals (business_id, changelist_id, resource_id, branch_station_id) VALUES (@b, 1, 1, 0)", "b", business);
                Service.sql("INSERT INTO changelists (business_id, changelist_id) VALUES (@b, 1)", "b", business);
            }
            Service.sql("INSERT INTO resources (business_id, resource_id, changelist_id, change_type, resource_name) VALUES (1051, 1, 1, 1, 'Template'), (1061, 1, 1, 1, 'Template')");
            Service.sql("INSERT INTO boards (business_id, board_id, changelist_id, change_type) VALUES (1050, 2, 1, 1), (1050, 5, 1, 1)");
            Service.sql("INSERT INTO board_templates (business_id, board_template_id, changelist_id, change_type, board_id) VALUES (1050, 1, 1, 1, 2), (1050, 2, 1, 1, 5)");
            Service.sql("INSERT INTO campaigns (business_id, campaign_id, changelist_id, change_type) VALUES (1050, 3, 1, 1), (1050, 4, 1, 1)");
            Service.sql("INSERT INTO campaign_timeline_board_templates (business_id, campaign_timeline_board_template_id, changelist_id, change_type, campaign_board_id) VALUES (1050, 1, 1, 1, 7), (1050, 2, 1, 1, 8)");

            // System.Web's configuration reads the site's folder, which a hosted site has.
            AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(Service.ROOT, "src/BusinessService/"));
            AppDomain.CurrentDomain.SetData(".appVPath", "/");

            m_resourceDir = Path.Combine(Path.GetTempPath(), "resources-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(m_resourceDir, "business1051/resources"));
            File.WriteAllText(Path.Combine(m_resourceDir, "business1051/resources/1.png"), "template image");
            string uniKeyFile = Path.Combine(m_resourceDir, "unikey.xml");
            File.WriteAllText(uniKeyFile, "<UniKey playerLicenses=\"2\"><Master><Website domain=\"127.0.0.1:8080\"/><Sources><Source install=\"true\"><PlayerSocket domain=\"127.0.0.2\"/></Source></Sources></Master></UniKey>");

            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.2/", ""), new HttpResponse(TextWriter.Null));
            m_application = HttpContext.Current.Application;
            EventViewer eventViewer = new EventViewer("BusinessServiceTests");
            UniKey uniKey = new UniKey(uniKeyFile);
            m_application["eventViewer"] = eventViewer;
            m_application["uniKey"] = uniKey;
            m_application["businessResourceDir"] = m_resourceDir;
            m_application["socketIp"] = "127.0.0.2";
            m_application["cryptoManager"] = new CryptoManager(Path.Combine(Service.ROOT, "src/BusinessService/App_Data/rsa.xml"));
            m_transactionManager = new TransactionManager(m_application);
            m_socketManager = new SocketManager(eventViewer, uniKey);
            m_application["transactionManager"] = m_transactionManager;
            m_application["socketManager"] = m_socketManager;
        }

        private static int count(XmlElement i_result, string i_table)
        {
            return ((XmlElement)i_result.SelectSingleNode("Table[@name='" + i_table + "']")).ChildNodes.Count;
        }

        [Fact]
        public void RequestDataFromAChangelistWithOrWithoutDeletedRows()
        {
            string request = "<Tables><Table name=\"resources\"/><Table name=\"no_such_table\"/></Tables>";
            XmlDocument result = new XmlDocument();
            result.LoadXml(m_transactionManager.RequestData(BUSINESS, DB, request, 0, false));
            Assert.Equal("2", result.DocumentElement.GetAttribute("lastChangelistId"));
            Assert.Equal(2, count(result.DocumentElement, "resources"));
            Assert.Null(result.DocumentElement.SelectSingleNode("Table[@name='no_such_table']"));
            Assert.Equal(3, count(m_transactionManager.RequestData2(BUSINESS, DB, request, 0, true), "resources"));
            XmlElement changed = m_transactionManager.RequestData2(BUSINESS, DB, request, 1, true);
            Assert.Equal(2, count(changed, "resources"));
        }

        [Fact]
        public void CampaignBoardRequestFiltersAndCaches()
        {
            string request = "<Tables><Table name=\"board_templates\" where=\"board_id=2\"/><Table name=\"campaigns\" where=\"campaign_id=3\"/>" +
                "<Table name=\"campaign_timeline_board_templates\" where=\"campaign_board_id=7\"/></Tables>";
            XmlElement result = m_transactionManager.RequestData2(BUSINESS, DB, request, 0, false);
            Assert.Equal(1, count(result, "board_templates"));
            Assert.Equal(1, count(result, "campaigns"));
            Assert.Equal(1, count(result, "campaign_timeline_board_templates"));
            Service.sql("INSERT INTO campaigns (business_id, campaign_id, changelist_id, change_type) VALUES (1050, 3, 9, 1) ON CONFLICT (business_id, campaign_id) DO UPDATE SET changelist_id=9");
            XmlElement cached = m_transactionManager.RequestData2(BUSINESS, DB, request, 0, false);
            Assert.Equal(result.SelectSingleNode("Table[@name='campaigns']").OuterXml, cached.SelectSingleNode("Table[@name='campaigns']").OuterXml);
        }

        private const string RESOURCE_FIELDS = "<Table name=\"resources\"><Fields><F>resource_id</F><F>changelist_id</F><F>change_type</F><F>resource_name</F></Fields>";
        private const string STATION_FIELDS = "<Fields><F>branch_station_id</F><F>changelist_id</F><F>change_type</F><F>send_notification</F><F>lan_server_enabled</F><F>station_name</F></Fields>";

        private static string newStation(string i_handle)
        {
            return "<Rec branch_station_id=\"" + i_handle + "\"><C>-1</C><C/><C/><C>false</C><C>false</C><C>Station " + i_handle + "</C></Rec>";
        }

        [Fact]
        public void CommitSubmitWritesAChangelistAndUploadedResources()
        {
            SubmitTransaction submit = m_transactionManager.BeginSubmit(1054, DB);
            Assert.True(submit.UploadSnapshot("snapshots", "branch_stations", "1", "shot.png", new byte[] { 1, 2, 3 }));
            string folder = Path.Combine(m_resourceDir, "business1054", submit.GetUploadFolder());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "snapshots/branch_stations/1/shot.png")));
            submit.UploadResource("http://127.0.0.1:8090/shopfront/albums", "h1.json", false);
            Assert.Equal(100, submit.getUploadProgress());
            string changelist = "<Changelist>" +
                RESOURCE_FIELDS +
                "<New><Rec resource_id=\"h1\"><C>-1</C><C/><C/><C>Albums</C></Rec></New>" +
                "<Update><Rec><C>3</C><C/><C/><C>Renamed</C></Rec></Update>" +
                "<Delete><Rec pk=\"1\"/></Delete></Table>" +
                "<Table name=\"branch_stations\">" + STATION_FIELDS + "<New>" + newStation("s1") + "</New></Table>" +
                "<Table name=\"event_params\"><Fields><F>event_param_id</F><F>changelist_id</F><F>change_type</F><F>event_name</F><F>event_value</F></Fields>" +
                "<New><Rec event_param_id=\"e1\"><C>-1</C><C/><C/><C>show</C><C>\"$hResource.picture1\",\"$hResource.picture2\"</C></Rec></New></Table></Changelist>";
            XmlDocument result = new XmlDocument();
            result.LoadXml(m_transactionManager.CommitSubmit(submit, 1054, null, changelist, 10));
            // each resource handle in an event's value becomes its new id
            Assert.Equal(new List<string> { "\"$resource.12\",\"$resource.13\"" }, Service.query("SELECT event_value FROM event_params WHERE business_id=1054"));
            Assert.Equal("3", result.DocumentElement.GetAttribute("lastChangelistId"));
            string resourceId = ((XmlElement)result.SelectSingleNode("//Table[@name='resource_id']/Rec[@handle='h1']")).GetAttribute("id");
            Assert.Equal("11", resourceId);
            Assert.Equal(new List<string> { "1:3:3", "3:3:2", "11:3:1" }, Service.query("SELECT resource_id || ':' || changelist_id || ':' || change_type FROM resources WHERE business_id=1054 AND changelist_id=3 ORDER BY resource_id"));
            Assert.Equal(new List<string> { "Renamed" }, Service.query("SELECT resource_name FROM resources WHERE business_id=1054 AND resource_id=3"));
            Assert.Contains("Summer window", File.ReadAllText(Path.Combine(m_resourceDir, "business1054/resources/11.json")));
            Assert.False(Directory.Exists(folder));
            string stationId = ((XmlElement)result.SelectSingleNode("//Table[@name='branch_station_id']/Rec")).GetAttribute("id");
            Assert.Contains("<Station id=\"" + stationId + "\" name=\"\"", m_socketManager.getStatus(1054));
        }

        [Fact]
        public void CommitSubmitPastTheLicencesOrWithoutPrivilegeRollsBack()
        {
            string stations = "<Changelist><Table name=\"branch_stations\">" + STATION_FIELDS + "<New>" + newStation("a") + newStation("b") + newStation("c") + "</New></Table></Changelist>";
            SubmitTransaction submit = m_transactionManager.BeginSubmit(1056, DB);
            Assert.Throws<LicensesException>(() => m_transactionManager.CommitSubmit(submit, 1056, null, stations, 10));
            Assert.Empty(Service.query("SELECT station_name FROM branch_stations WHERE business_id=1056 AND station_name='Station c'"));

            XmlDocument user = new XmlDocument();
            user.LoadXml("<UserInfo><User businessId=\"1056\" maxMonitors=\"10\"><Privileges><Table name=\"resources\" add=\"0\"/></Privileges></User></UserInfo>");
            string resource = "<Changelist>" + RESOURCE_FIELDS +
                "<New><Rec resource_id=\"h9\"><C>-1</C><C/><C/><C>Refused</C></Rec></New></Table></Changelist>";
            submit = m_transactionManager.BeginSubmit(1056, DB);
            Assert.Throws<PrivilegeException>(() => m_transactionManager.CommitSubmit(submit, 1056, new Privilege(user.DocumentElement), resource, 10));
            Assert.Empty(Service.query("SELECT resource_name FROM resources WHERE resource_name='Refused'"));
        }

        [Fact]
        public void CookieSubmitCommitsOncePerCookie()
        {
            string cookie = m_transactionManager.BeginSubmit2(1055, null);
            string changelist = "<Changelist>" + RESOURCE_FIELDS +
                "<New><Rec resource_id=\"c1\"><C>-1</C><C/><C/><C>By cookie</C></Rec></New></Table></Changelist>";
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes(changelist)).Replace("=", ".").Replace("+", "_").Replace("/", "-");
            m_transactionManager.BuildCommitData(cookie, data.Substring(0, 40));
            m_transactionManager.BuildCommitData(cookie, data.Substring(40));
            Assert.True(m_transactionManager.uploadResource(cookie, "http://127.0.0.1:8090/shopfront/albums", "c1.json"));
            Assert.False(m_transactionManager.uploadResource("unknown", "http://127.0.0.1:8090/shopfront/albums", "c1.json"));
            XmlDocument result = new XmlDocument();
            result.LoadXml(m_transactionManager.CommitSubmit2(cookie, 10));
            string id = ((XmlElement)result.SelectSingleNode("//Rec[@handle='c1']")).GetAttribute("id");
            Assert.Equal(new List<string> { "By cookie" }, Service.query("SELECT resource_name FROM resources WHERE business_id=1055 AND resource_id=@id", "id", Convert.ToInt32(id)));
            Assert.True(File.Exists(Path.Combine(m_resourceDir, "business1055/resources/" + id + ".json")));
            Assert.Null(m_transactionManager.CommitSubmit2(cookie, 10));
        }

        [Fact]
        public void SaveTemplateCopiesRowsAndFilesAndDeleteAccountRemovesThem()
        {
            Assert.True(m_transactionManager.SaveTemplate(1052, DB, 1051));
            Assert.Equal(new List<string> { "Template" }, Service.query("SELECT resource_name FROM resources WHERE business_id=1052"));
            string copied = Path.Combine(m_resourceDir, "business1052/resources/1.png");
            for (int i = 0; i < 50 && !(File.Exists(copied) && new FileInfo(copied).Length == 14); i++)
                Thread.Sleep(100);
            Assert.Equal("template image", File.ReadAllText(copied));

            Assert.True(m_transactionManager.DeleteAccount("owner@business.example", 1052));
            Assert.Empty(Service.query("SELECT resource_name FROM resources WHERE business_id=1052"));
            Assert.Empty(Service.query("SELECT business_id FROM globals WHERE business_id=1052"));
            Assert.False(Directory.Exists(Path.Combine(m_resourceDir, "business1052")));
        }

        [Fact]
        public void BusinessWithARunningStationMayNotBeDeletedAndRemoteCommandsReachIt()
        {
            Assert.True(m_socketManager.allowDeleteBusiness(1053));
            Assert.True(m_socketManager.updatePlayerCollection(1053, new System.Collections.ArrayList { 1 }, new System.Collections.ArrayList(), 10));
            m_socketManager.initPlayer(1053, 1, "2.1", "3.5", null);
            Thread.Sleep(1100);
            m_socketManager.updatePlayerStatus(1053, 1, "playing", 1, "1", 1, "linux", "");
            Assert.False(m_socketManager.allowDeleteBusiness(1053));

            string key = m_socketManager.getQRKey("owner@business.example", "secret", 1, 600, null);
            Assert.True(m_socketManager.sendRemoteCommand(key, "reboot", "now"));
            Assert.False(m_socketManager.sendRemoteCommand(key.Substring(2), "reboot", "now"));
        }

        [Fact]
        public void WithoutAnInstalledSourceStationCallsFindNoStation()
        {
            string uniKeyFile = Path.Combine(m_resourceDir, "unikey-no-source.xml");
            File.WriteAllText(uniKeyFile, "<UniKey playerLicenses=\"2\"><Master><Website domain=\"127.0.0.1:8080\"/><Sources><Source install=\"false\"><PlayerSocket domain=\"127.0.0.2\"/></Source></Sources></Master></UniKey>");
            SocketManager socketManager = new SocketManager(new EventViewer("BusinessServiceTests"), new UniKey(uniKeyFile));
            socketManager.sendCommand(1050, 1, "ping");
            Assert.Equal("", socketManager.getStatus(1050));
        }

        [Fact]
        public void AdCatalogueWritesTheAdInRowsAndListsTheBusinessAds()
        {
            AdManager adManager = new AdManager(new EventViewer("BusinessServiceTests"));
            AdDomain adDomain = adManager.adDomainMap.GetOrAdd("ads.partner.example", (i) => new AdDomain(-1, i));
            XmlDocument catalogue = new XmlDocument();
            catalogue.LoadXml("<Domain><Business id=\"77\" name=\"Partner\"><Package id=\"5\" name=\"Spring\" startDate=\"2026-01-01\" endDate=\"2026-12-31\">" +
                "<Contents><Content id=\"1\" name=\"Spot\" duration=\"10.5\" reparationsPerHour=\"4\" resourceId=\"3\"/></Contents>" +
                "<Stations><Station id=\"9\" businessId=\"1057\" stationId=\"1\" daysMask=\"127\" hourStart=\"8\" hourEnd=\"20\"/></Stations></Package></Business></Domain>");
            ConcurrentDictionary<int, Business> adInMap = new ConcurrentDictionary<int, Business>();
            Service.sql("INSERT INTO ad_rates (business_id, ad_rate_id, changelist_id, change_type, ad_rate_map, hour_rate0, hour_rate1, hour_rate2, hour_rate3) VALUES (1057, 1, 1, 1, '0123', 1, 2.5, 4, 8)");
            Service.sql("INSERT INTO branch_stations (business_id, branch_station_id, changelist_id, change_type, station_name) VALUES (1057, 1, 1, 1, 'Front')");
            Service.sql("INSERT INTO station_ads (business_id, station_ad_id, changelist_id, change_type, branch_station_id, ad_rate_id, advertising_network) VALUES (1057, 1, 1, 1, 1, 1, 1)");
            string sql = "";
            // on a server whose culture writes decimal commas
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                adDomain.updateAdGlobalAndAdInTables(adInMap, catalogue.DocumentElement, ref sql);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Contains("'Spot', 10.5, 4,", sql);
            Assert.Contains("'ads.partner.example'", sql);
            Assert.Contains("'Partner'", sql);
            Assert.Contains("'Spot'", sql);
            using (NpgsqlConnection connection = new NpgsqlConnection(Service.CONNECTION))
            {
                connection.Open();
                // the catalogue's SQL runs as it stands (rolled back: its ids are the process's own)
                using (NpgsqlTransaction transaction = connection.BeginTransaction())
                {
                    Assert.Equal(5, new NpgsqlCommand(sql, connection, transaction).ExecuteNonQuery());
                    transaction.Rollback();
                }
                Assert.True(adInMap[1057].updateAdInTables(m_transactionManager, connection));
            }
            Assert.Equal(new List<string> { "2" }, Service.query("SELECT changelist_id FROM globals WHERE business_id=1057"));
            Assert.Equal(new List<string> { "partner.example" }, Service.query("SELECT ad_out_domain FROM ad_in_domains WHERE business_id=1057"));
            Assert.Equal(new List<string> { "77" }, Service.query("SELECT ad_out_business_id FROM ad_in_domain_businesses WHERE business_id=1057"));
            Assert.Equal(new List<string> { "9:0" }, Service.query("SELECT ad_package_station_id || ':' || accept_status FROM ad_in_domain_business_package_stations WHERE business_id=1057"));

            XmlElement ads = adInMap[1057].GetBusinessAds(adManager.adDomainMap, -1);
            XmlElement package = (XmlElement)ads.SelectSingleNode("Domains/Domain[@domain='ads.partner.example']/Business[@id='77'][@adIn='1']/Packages/Package[@id='5']");
            Assert.Equal("Spot", ((XmlElement)package.SelectSingleNode("Contents/Content")).GetAttribute("name"));
            Assert.Equal("1", ((XmlElement)package.SelectSingleNode("Stations/Station[@packageStationId='9']")).GetAttribute("toStationId"));
            XmlElement rate = (XmlElement)adInMap[1057].GetBusinessAds(adManager.adDomainMap, 1).SelectSingleNode("Rate");
            Assert.Equal("0123", rate.GetAttribute("map"));
            Assert.Equal("2.5", rate.GetAttribute("rate1"));
            // the station's rate changed in the database is the one the next reload gives
            Service.sql("INSERT INTO ad_rates (business_id, ad_rate_id, changelist_id, change_type, ad_rate_map) VALUES (1057, 2, 1, 1, '3210')");
            Service.sql("UPDATE station_ads SET ad_rate_id=2 WHERE business_id=1057");
            using (NpgsqlConnection connection = new NpgsqlConnection(Service.CONNECTION))
            {
                connection.Open();
                Assert.True(adInMap[1057].updateAdInTables(m_transactionManager, connection));
            }
            Assert.Equal("3210", ((XmlElement)adInMap[1057].GetBusinessAds(adManager.adDomainMap, 1).SelectSingleNode("Rate")).GetAttribute("map"));
            XmlElement adIn = adInMap[1057].getAdInPackages(adManager.adDomainMap, new XmlDocument(), "ads.partner.example");
            Assert.NotNull(adIn.SelectSingleNode("OutBusinesses/Business[@id='77']/Package[@id='5']/Station[@id='9']"));

            // a later catalogue gives the content another resource
            catalogue.LoadXml(catalogue.OuterXml.Replace("resourceId=\"3\"", "resourceId=\"4\""));
            sql = "";
            adDomain.updateAdGlobalAndAdInTables(adInMap, catalogue.DocumentElement, ref sql);
            Assert.Contains("SET resource_id=4, player_data_id=-1 ", sql);
        }

        [Fact]
        public void AdInPackageOfAnOutsideBusinessNoLongerInTheDomainIsWritten()
        {
            new AdManager(new EventViewer("BusinessServiceTests"));
            Business business = new Business(1058);
            business.updateAdInTables("gone.example", 88, 6, 10, false, false);
            using (NpgsqlConnection connection = new NpgsqlConnection(Service.CONNECTION))
            {
                connection.Open();
                Assert.True(business.updateAdInTables(m_transactionManager, connection));
            }
            Assert.Equal(new List<string> { "6" }, Service.query("SELECT ad_package_id FROM ad_in_domain_business_packages WHERE business_id=1058"));
        }

        [Fact]
        public void AdPackageLoadedFromItsRowsGivesTheAdsOfItsStation()
        {
            System.Data.DataTable table = new System.Data.DataTable();
            foreach (string column in "ad_out_business_id ad_domain_business_id ad_out_package_id ad_domain_business_package_id ad_out_package_station_id ad_package_station_id days_mask hour_start hour_end to_business_id to_station_id".Split(' '))
                table.Columns.Add(column, typeof(int));
            table.Columns.Add("business_name", typeof(string));
            table.Rows.Add(77, 1, 5, 1, 9, 1, 127, 8, 20, 1057, 1, "Partner");
            AdDomain adDomain = new AdDomain(1, "ads.loaded.example");
            adDomain.populatePackageStationRow(table.Rows[0]);
            Assert.NotNull(adDomain.getBusiness(77).getAdPackage(5).GetBusinessAds(new XmlDocument(), new AdInDomainBusinessPackage(1057, 1, 5, 1), 1057, 1));
        }

        // Job 26: with the amazon settings set, files go to the bucket of the S3 stand-in that
        // start.sh runs (the SDK finds it through AWS_ENDPOINT_URL_S3 in test.runsettings).
        private TransactionManager s3TransactionManager()
        {
            HttpApplicationState application = (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);
            foreach (string key in m_application.AllKeys)
                application[key] = m_application[key];
            application["amazonAccessKeyID"] = "S3RVER";
            application["amazonSecretAccessKey"] = "S3RVER";
            application["amazonResourceBucket"] = "resources";
            return new TransactionManager(application);
        }

        private static string s3Text(AmazonS3Client i_s3, string i_key)
        {
            using (StreamReader reader = new StreamReader(i_s3.GetObject("resources", i_key).ResponseStream))
                return reader.ReadToEnd();
        }

        // the stand-in keeps its objects between runs
        private static AmazonS3Client s3Cleared(string i_prefix)
        {
            AmazonS3Client s3 = new AmazonS3Client("S3RVER", "S3RVER");
            foreach (S3Object s3Object in s3.ListObjects(new ListObjectsRequest { BucketName = "resources", Prefix = i_prefix }).S3Objects)
                s3.DeleteObject("resources", s3Object.Key);
            return s3;
        }

        [Fact]
        public void S3CommitMovesTheUploadedResourceToItsId()
        {
            AmazonS3Client s3 = s3Cleared("business1060/");
            TransactionManager transactionManager = s3TransactionManager();
            SubmitTransaction submit = transactionManager.BeginSubmit(1060, DB);
            submit.UploadResource("http://127.0.0.1:8090/shopfront/albums", "h1.json", false);
            string changelist = "<Changelist>" + RESOURCE_FIELDS +
                "<New><Rec resource_id=\"h1\"><C>-1</C><C/><C/><C>Albums</C></Rec></New></Table></Changelist>";
            XmlDocument result = new XmlDocument();
            result.LoadXml(transactionManager.CommitSubmit(submit, 1060, null, changelist, 10));
            string id = ((XmlElement)result.SelectSingleNode("//Rec[@handle='h1']")).GetAttribute("id");
            Assert.Contains("Summer window", s3Text(s3, "business1060/resources/" + id + ".json"));
        }

        [Fact]
        public void S3SaveTemplateCopiesTheTemplatesObjects()
        {
            AmazonS3Client s3 = s3Cleared("business1062/");
            s3.PutObject(new PutObjectRequest { BucketName = "resources", Key = "business1061/resources/1.png", ContentBody = "template image" });
            Assert.True(s3TransactionManager().SaveTemplate(1062, DB, 1061));
            ListObjectsRequest copied = new ListObjectsRequest { BucketName = "resources", Prefix = "business1062/resources/" };
            for (int i = 0; i < 50 && s3.ListObjects(copied).S3Objects.Count == 0; i++)
                Thread.Sleep(100);
            Assert.Equal("template image", s3Text(s3, "business1062/resources/1.png"));
        }
    }
}
