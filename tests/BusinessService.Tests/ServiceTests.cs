/*
 * Calls the running service over SOAP and plain HTTP handlers and checks the answers against the
 * rows Service seeds. The constructor reads Service.started, so seeding and the restart finish
 * before any test body runs, whichever test class gets there first. All tests share one service
 * and one database, so the shared-list checks count only the test businesses' rows. One test waits
 * until about ten minutes after the restart. The socket checks use SocketTests' connect and
 * receive helpers to watch commands reach business 1003's stations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using BusinessService;
using Xunit;

namespace BusinessService.Tests
{
    // Jobs over HTTP against the service that start.sh started.
    public class ServiceTests
    {
        private const int BUSINESS = Service.BUSINESS;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one, but only the
        /// first read does any work.
        /// </summary>
        public ServiceTests()
        {
            DateTime started = Service.started;
        }

        [Fact]
        public void TestDBFindsAResourceRow()
        {
            // The service answers the text "true" inside the result element, so the check compares
            // InnerText.
            Assert.Equal("true", Service.soap("DataBaseService.asmx", "TestDB").InnerText);
        }

        [Fact]
        public void GetLastChangelistIdAnswersTheBusinessChangelist()
        {
            // Business 1001 was seeded with changelist 2 in globals, so 2 is the expected answer.
            Assert.Equal("2", Service.soap("DataBaseService.asmx", "GetLastChangelistId", "i_businessId", BUSINESS, "i_businessDbName", "VelveTra_BusinessesA").InnerText);
        }

        [Fact]
        public void RequestTokenAnswersANewTokenEachTime()
        {
            string token = Service.soap("DataBaseService.asmx", "RequestToken").InnerText;
            // Two calls in a row must give different tokens, each 32 characters long.
            Assert.Equal(32, token.Length);
            Assert.NotEqual(token, Service.soap("DataBaseService.asmx", "RequestToken").InnerText);
        }

        [Fact]
        public void LicensedMethodsRefuseWithoutAKey()
        {
            // Without a key RequestData returns no result element, so the soap helper answers
            // null.
            Assert.Null(Service.soap("DataBaseService.asmx", "RequestData", "i_business", BUSINESS, "i_businessDbName", "VelveTra_BusinessesA",
                "i_xmlTableRequest", "<Tables><Table name=\"resources\"/></Tables>", "i_fromChangelist", 0, "i_reqDeleted", false));
            // data that the service decrypts, naming a user of the master and a business without stations
            CryptoManager cryptoManager = new CryptoManager(Path.Combine(Service.ROOT, "src/BusinessService/App_Data/rsa.xml"));
            // The field order differs between the two encrypted payloads. Both calls are expected
            // to refuse: false from DeleteAccount and -1 from SaveTemplateAs.
            Assert.Equal("false", Service.soap("DataBaseService.asmx", "DeleteAccount", "i_encryptedData", cryptoManager.rsaEncrypt("token", "owner@business.example", 1004, "secret")).InnerText);
            Assert.Equal("-1", Service.soap("DataBaseService.asmx", "SaveTemplateAs", "i_encryptedData", cryptoManager.rsaEncrypt("token", "owner@business.example", "secret", "VelveTra_BusinessesA", 1004)).InnerText);
        }

        [Fact]
        public void SharedListsOfTheDataBaseService()
        {
            XmlDocument resources = new XmlDocument();
            // The resource is named in the Business_<id>:Resource form, and the search text "Lo"
            // must find the seeded Logo. The answer is XML text that is parsed again.
            resources.LoadXml(Service.soap("DataBaseService.asmx", "GetSharedResources", "i_businessResource", "Business_1001:Resource", "i_businessDbName", "VelveTra_BusinessesA", "i_search", "Lo").InnerText);
            Assert.Equal("Logo", ((XmlElement)resources.SelectSingleNode("//Resource[@businessId='1001']")).GetAttribute("resourceName"));
            XmlDocument players = new XmlDocument();
            players.LoadXml(Service.soap("DataBaseService.asmx", "GetSharedPlayerData", "i_businessDbName", "VelveTra_BusinessesA", "i_search", "").InnerText);
            // XmlDocument re-serialises InnerXml, which is why a space appears before the closing
            // slash compared with the seeded text.
            Assert.Equal("<Player label=\"Clock\" />", players.SelectSingleNode("//PlayerData[@businessId='1001']").InnerXml);
            XmlDocument scenes = new XmlDocument();
            scenes.LoadXml(Service.soap("DataBaseService.asmx", "GetSharedSceneList", "i_businessDbName", "VelveTra_BusinessesA", "i_search", "Clo").InnerText);
            Assert.Equal("Clock", ((XmlElement)scenes.SelectSingleNode("//PlayerData[@businessId='1001']")).GetAttribute("label"));
            // Business 1002's only live row is labelled Full, without "Clo", so this search leaves
            // 1002 out completely.
            Assert.Null(scenes.SelectSingleNode("//PlayerData[@businessId='1002']"));
        }

        [Fact]
        public void SharedCampaignBoardsListsBoardsOfStationsPlayingForTenMinutes()
        {
            XmlElement boards = Service.soap("DataBaseService.asmx", "GetSharedCampaignBoards", "i_businessDbName", "VelveTra_BusinessesA");
            // Right after the restart no station has run long enough, so no board is listed.
            Assert.Equal(0, boards.GetElementsByTagName("CampaignBoard").Count);
            // 620 seconds is ten minutes plus a twenty-second margin after the restart. The sleep
            // is skipped when that moment has already passed, for example when the test runs late
            // in the session.
            TimeSpan wait = Service.started.AddSeconds(620) - DateTime.Now;
            if (wait > TimeSpan.Zero)
                System.Threading.Thread.Sleep(wait);
            boards = Service.soap("DataBaseService.asmx", "GetSharedCampaignBoards", "i_businessDbName", "VelveTra_BusinessesA");
            // The listed board must be the seeded campaign board 1, with board 2.
            XmlElement board = (XmlElement)boards.GetElementsByTagName("CampaignBoard")[0];
            Assert.Equal("1", board.GetAttribute("campaignBoardId"));
            Assert.Equal("2", board.GetAttribute("boardId"));
        }

        // one attribute of each element in a SharedDataService result, sorted
        private static List<string> shared(string i_method, string i_attribute, params object[] i_parameters)
        {
            List<string> values = new List<string>();
            // the shared lists answer for the whole database: only the tests' own businesses count
            foreach (XmlElement element in Service.soap("SharedDataService.asmx", i_method, i_parameters).FirstChild.ChildNodes)
            {
                int businessId;
                // Elements without a numeric businessId are kept, while those with one count only
                // in the range 1001 to 1099. Because && binds tighter than ||, the range is tested
                // only after TryParse has succeeded.
                if (!int.TryParse(element.GetAttribute("businessId"), out businessId) || businessId >= 1001 && businessId < 1100)
                    values.Add(element.GetAttribute(i_attribute));
            }
            // Sorting makes the comparison independent of the order in which the service returns
            // rows.
            values.Sort();
            return values;
        }

        [Fact]
        public void SharedDataServiceLists()
        {
            Assert.Equal(new List<string> { "Logo" }, shared("GetSharedResources", "resourceName", "i_search", "Lo"));
            // Full from business 1002 joins Clock in the scene list, but the lite list is expected
            // to hold only Clock.
            Assert.Equal(new List<string> { "Clock", "Full" }, shared("GetSharedSceneList", "label", "i_search", ""));
            Assert.Equal(new List<string> { "Clock" }, shared("GetSharedSceneLite", "label", "i_search", ""));
            Assert.Equal(new List<string> { "Clock" }, shared("GetSharedSceneList", "label", "i_search", "Clo"));
            Assert.Equal(new List<string> { "Logo" }, shared("GetBusinessResources", "resourceName", "i_businessId", BUSINESS));
            XmlNode scenes = Service.soap("SharedDataService.asmx", "GetBusinessScenes", "i_businessId", BUSINESS).FirstChild;
            Assert.Equal(1, scenes.ChildNodes.Count);
            // GetBusinessScenes returns each scene's XML as UTF-8 encoded in Base64. Decoding it
            // gives back the seeded text exactly, with no space added by XmlDocument.
            Assert.Equal("<Player label=\"Clock\"/>", Encoding.UTF8.GetString(Convert.FromBase64String(scenes.FirstChild.InnerText)));
        }

        [Fact]
        public void SoapStationGetsItsPendingCommandAndCounts()
        {
            // Station 2 registers over SOAP with app version 2.7, which getConnectionCount filters
            // on below.
            Service.soap("StationService.asmx", "initPlayer", "i_businessId", BUSINESS, "branchStationId", 2, "i_appVersion", "2.7", "i_airVersiond", "3.5");
            // a report counts as activity only from the second after the station's start
            System.Threading.Thread.Sleep(1100);
            // A command queued for station 2 comes back as "command,param" in the answer to its
            // next status report.
            Service.soap("StationService.asmx", "multicastCommand2", "i_businessId", BUSINESS, "i_stationList", "2", "i_command", "event", "i_param1", "open");
            string command = Service.soap("StationService.asmx", "updatePlayerStatus", "i_businessId", BUSINESS, "i_branchStationId", 2, "i_status", "playing",
                "i_totalMemory", 100, "i_wd", "1", "i_runningTime", 5, "i_os", "linux", "i_cachingStatus", "done").InnerText;
            Assert.Equal("event,open", command);
            XmlElement station = Service.station(2);
            Assert.Equal("playing", station.GetAttribute("status"));
            // The status XML shows connection 2 for this station, which registered over SOAP.
            Assert.Equal("2", station.GetAttribute("connection"));
            Assert.Contains("businessId=\"1001\"", Service.soap("StationService.asmx", "getSocketStatusList", "i_businessList", "1001").InnerText);
            // Only station 2 reported with app 2.7 within 60 seconds, so the count is 1. A wrong
            // password answers -1 instead of failing.
            Assert.Equal("1", Service.soap("StationService.asmx", "getConnectionCount", "i_password", Service.WEBSERVICE_PASSWORD, "i_duration", 60, "i_appVer", "2.7").InnerText);
            Assert.Equal("-1", Service.soap("StationService.asmx", "getConnectionCount", "i_password", "wrong", "i_duration", 60, "i_appVer", "2.1").InnerText);
            // On this handler a wrong password gives an empty body, while the right password on
            // the other handler gives a JSON array.
            Assert.Equal("", Service.get("getActivePlayers.ashx?password=wrong"));
            Assert.StartsWith("[", Service.get("getBusinessScreensCount.ashx?duration=0&password=" + Service.WEBSERVICE_PASSWORD));

            // A station row added after startup appears in getStatus only after
            // PopulateBusinessPlayers reloads with the right password. The wrong password leaves
            // the loaded stations unchanged.
            Service.sql("INSERT INTO branch_stations (business_id, branch_station_id, changelist_id, change_type, station_name) VALUES (@b, 4, 1, 1, 'Added')", "b", BUSINESS);
            Service.soap("StationService.asmx", "PopulateBusinessPlayers", "i_password", "wrong", "i_businessId", BUSINESS);
            Assert.Null(Service.station(4));
            Service.soap("StationService.asmx", "PopulateBusinessPlayers", "i_password", Service.WEBSERVICE_PASSWORD, "i_businessId", BUSINESS);
            Assert.Equal("Added", Service.station(4).GetAttribute("name"));
        }

        [Fact]
        public void QRKeyGivesTheStationsLanServer()
        {
            // Without a password and station id, the handler answers text that contains Missing.
            Assert.Contains("Missing", Service.get("getQRKey.ashx?user=owner@business.example"));
            string key = Service.get("getQRKey.ashx?user=owner@business.example&password=secret&stationId=2&expired=600");
            // The key is exchanged for the station's LAN server in a JSONP answer wrapped in the
            // callback name. Dropping the key's first two characters makes the lookup return an
            // empty ret.
            string answer = Service.get("getLanServer.ashx?callback=cb&key=" + key);
            Assert.StartsWith("cb({ \"ret\": \"127.0.0.1:9999,", answer);
            Assert.Equal("cb({ \"ret\": \"\" })", Service.get("getLanServer.ashx?callback=cb&key=" + key.Substring(2)));
        }

        [Fact]
        public void EventParamSetsGetsAndBroadcasts()
        {
            CryptoManager cryptoManager = new CryptoManager(Path.Combine(Service.ROOT, "src/BusinessService/App_Data/rsa.xml"));
            // The encrypted data is made URL-safe by replacing =, + and / with ., _ and -, and the
            // handler has to undo this. The last field, 3, becomes the event row's changelist_id,
            // which is checked below.
            string data = cryptoManager.rsaEncrypt("token", BUSINESS.ToString(), "door", "false", 3).Replace("=", ".").Replace("+", "_").Replace("/", "-");
            Assert.Equal("{\"result\":true}", Service.get("eventParam.ashx?command=setEvent&eventParam=open&encryptedData=" + data));
            Assert.Equal("open", Service.get("eventParam.ashx?command=getEvent&businessId=1001&eventName=door"));
            Assert.Equal(new List<string> { "3" }, Service.query("SELECT changelist_id FROM event_params WHERE business_id=@b AND event_name='door'", "b", BUSINESS));

            // business 1003's socket stations: 1 raises the event, 2 receives it
            BinaryWriter writer;
            BinaryReader source, other;
            // The second connect overwrites writer, and only the two readers are used afterwards.
            using (TcpClient sourceClient = SocketTests.connect(1003, 1, out writer, out source))
            using (TcpClient otherClient = SocketTests.connect(1003, 2, out writer, out other))
            {
                string broadcast = cryptoManager.rsaEncrypt("token", "1003", "bell", 1).Replace("=", ".").Replace("+", "_").Replace("/", "-");
                Assert.Equal("{\"result\":true}", Service.get("eventParam.ashx?command=broadcast&eventParam=ring&encryptedData=" + broadcast));
                // The receiving station gets the broadcast as event, the event name and its
                // parameter, joined by commas.
                Assert.Equal("event,bell,ring", SocketTests.receive(other));
                // the source's next message is a command sent after the broadcast
                Service.soap("StationService.asmx", "sendCommand", "i_businessId", 1003, "branchStationId", 1, "i_command", "ping");
                Assert.Equal("ping", SocketTests.receive(source));
            }
        }

        [Fact]
        public void FacebookAlbumsAndLoginPage()
        {
            // The album call must list both album names. Album 5002 must hold photo 9003 but not
            // 9001.
            string albums = Service.get("getFacebook.ashx?isalbum=true&username=shopfront&token=abc");
            Assert.Contains("\"Summer window\"", albums);
            Assert.Contains("\"Opening day\"", albums);
            string photos = Service.get("getFacebook.ashx?albumid=5002");
            Assert.Contains("\"9003\"", photos);
            Assert.DoesNotContain("\"9001\"", photos);
            // Without a token, the token handler answers a login page.
            Assert.Contains("Login With Facebook", Service.get("getFacebookToken.ashx"));
        }
    }
}
