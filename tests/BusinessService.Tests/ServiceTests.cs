using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BusinessService;
using Xunit;

namespace BusinessService.Tests
{
    // Jobs over HTTP against the service that start.sh started.
    public class ServiceTests
    {
        private const int BUSINESS = Service.BUSINESS;

        public ServiceTests()
        {
            DateTime started = Service.started;
        }

        [Fact]
        public void TestDBFindsAResourceRow()
        {
            Assert.Equal("true", Service.soap("DataBaseService.asmx", "TestDB").InnerText);
        }

        [Fact]
        public void GetLastChangelistIdAnswersTheBusinessChangelist()
        {
            Assert.Equal("2", Service.soap("DataBaseService.asmx", "GetLastChangelistId", "i_businessId", BUSINESS, "i_businessDbName", "VelveTra_BusinessesA").InnerText);
        }

        [Fact]
        public void RequestTokenAnswersANewTokenEachTime()
        {
            string token = Service.soap("DataBaseService.asmx", "RequestToken").InnerText;
            Assert.Equal(32, token.Length);
            Assert.NotEqual(token, Service.soap("DataBaseService.asmx", "RequestToken").InnerText);
        }

        [Fact]
        public void LicensedMethodsRefuseWithoutAKey()
        {
            Assert.Null(Service.soap("DataBaseService.asmx", "RequestData", "i_business", BUSINESS, "i_businessDbName", "VelveTra_BusinessesA",
                "i_xmlTableRequest", "<Tables><Table name=\"resources\"/></Tables>", "i_fromChangelist", 0, "i_reqDeleted", false));
            Assert.Equal("false", Service.soap("DataBaseService.asmx", "DeleteAccount", "i_encryptedData", "x").InnerText);
            Assert.Equal("-1", Service.soap("DataBaseService.asmx", "SaveTemplateAs", "i_encryptedData", "x").InnerText);
        }

        [Fact]
        public void SharedListsOfTheDataBaseService()
        {
            XmlDocument resources = new XmlDocument();
            resources.LoadXml(Service.soap("DataBaseService.asmx", "GetSharedResources", "i_businessResource", "Business_1001:Resource", "i_businessDbName", "VelveTra_BusinessesA", "i_search", "Lo").InnerText);
            Assert.Equal("Logo", ((XmlElement)resources.DocumentElement.FirstChild).GetAttribute("resourceName"));
            XmlDocument players = new XmlDocument();
            players.LoadXml(Service.soap("DataBaseService.asmx", "GetSharedPlayerData", "i_businessDbName", "VelveTra_BusinessesA", "i_search", "").InnerText);
            Assert.Equal("<Player label=\"Clock\" />", players.SelectSingleNode("//PlayerData[@businessId='1001']").InnerXml);
            XmlDocument scenes = new XmlDocument();
            scenes.LoadXml(Service.soap("DataBaseService.asmx", "GetSharedSceneList", "i_businessDbName", "VelveTra_BusinessesA", "i_search", "").InnerText);
            Assert.Equal("Clock", ((XmlElement)scenes.SelectSingleNode("//PlayerData[@businessId='1001']")).GetAttribute("label"));
        }

        [Fact]
        public void SharedCampaignBoardsListsBoardsOfStationsPlayingForTenMinutes()
        {
            XmlElement boards = Service.soap("DataBaseService.asmx", "GetSharedCampaignBoards", "i_businessDbName", "VelveTra_BusinessesA");
            Assert.Equal(0, boards.GetElementsByTagName("CampaignBoard").Count);
            TimeSpan wait = Service.started.AddSeconds(620) - DateTime.Now;
            if (wait > TimeSpan.Zero)
                System.Threading.Thread.Sleep(wait);
            boards = Service.soap("DataBaseService.asmx", "GetSharedCampaignBoards", "i_businessDbName", "VelveTra_BusinessesA");
            XmlElement board = (XmlElement)boards.GetElementsByTagName("CampaignBoard")[0];
            Assert.Equal("1", board.GetAttribute("campaignBoardId"));
            Assert.Equal("2", board.GetAttribute("boardId"));
        }

        [Fact]
        public void SharedDataServiceLists()
        {
            Assert.Equal("Logo", ((XmlElement)Service.soap("SharedDataService.asmx", "GetSharedResources", "i_search", "%Lo%").FirstChild.FirstChild).GetAttribute("resourceName"));
            Assert.Equal("Clock", ((XmlElement)Service.soap("SharedDataService.asmx", "GetSharedSceneLite", "i_search", "").FirstChild.FirstChild).GetAttribute("label"));
            Assert.Equal(1, Service.soap("SharedDataService.asmx", "GetSharedSceneLite", "i_search", "").FirstChild.ChildNodes.Count);
            Assert.Equal(2, Service.soap("SharedDataService.asmx", "GetSharedSceneList", "i_search", "").FirstChild.ChildNodes.Count);
            Assert.Equal("1", ((XmlElement)Service.soap("SharedDataService.asmx", "GetBusinessResources", "i_businessId", BUSINESS).FirstChild.FirstChild).GetAttribute("resourceId"));
            Assert.NotNull(Service.soap("SharedDataService.asmx", "GetBusinessScenes", "i_businessId", BUSINESS).FirstChild);
        }

        [Fact]
        public void SoapStationGetsItsPendingCommandAndCounts()
        {
            Service.soap("StationService.asmx", "initPlayer", "i_businessId", BUSINESS, "branchStationId", 2, "i_appVersion", "2.1", "i_airVersiond", "3.5");
            Service.soap("StationService.asmx", "multicastCommand2", "i_businessId", BUSINESS, "i_stationList", "2", "i_command", "event", "i_param1", "open");
            string command = Service.soap("StationService.asmx", "updatePlayerStatus", "i_businessId", BUSINESS, "i_branchStationId", 2, "i_status", "playing",
                "i_totalMemory", 100, "i_wd", "1", "i_runningTime", 5, "i_os", "linux", "i_cachingStatus", "done").InnerText;
            Assert.Equal("event,open", command);
            XmlDocument status = new XmlDocument();
            status.LoadXml(Service.soap("StationService.asmx", "getStatus", "i_businessId", BUSINESS, "branchId", 0).InnerText);
            XmlElement station = (XmlElement)status.SelectSingleNode("//Station[@id='2']");
            Assert.Equal("playing", station.GetAttribute("status"));
            Assert.Equal("2", station.GetAttribute("connection"));
            Assert.Contains("businessId=\"1001\"", Service.soap("StationService.asmx", "getSocketStatusList", "i_businessList", "1001").InnerText);
            Assert.True(Convert.ToInt32(Service.soap("StationService.asmx", "getConnectionCount", "i_password", Service.WEBSERVICE_PASSWORD, "i_duration", 60, "i_appVer", "2.1").InnerText) >= 1);
            Assert.Equal("-1", Service.soap("StationService.asmx", "getConnectionCount", "i_password", "wrong", "i_duration", 60, "i_appVer", "2.1").InnerText);
            Assert.Equal("", Service.get("getActivePlayers.ashx?password=wrong"));
            Assert.StartsWith("[", Service.get("getBusinessScreensCount.ashx?duration=0&password=" + Service.WEBSERVICE_PASSWORD));
            Service.soap("StationService.asmx", "PopulateBusinessPlayers", "i_password", Service.WEBSERVICE_PASSWORD, "i_businessId", BUSINESS);
        }

        [Fact]
        public void QRKeyGivesTheStationsLanServer()
        {
            Assert.Contains("Missing", Service.get("getQRKey.ashx?user=owner@business.example"));
            string key = Service.get("getQRKey.ashx?user=owner@business.example&password=secret&stationId=2&expired=600");
            string answer = Service.get("getLanServer.ashx?callback=cb&key=" + key);
            Assert.StartsWith("cb({ \"ret\": \"127.0.0.1:9999,", answer);
            Assert.Equal("cb({ \"ret\": \"\" })", Service.get("getLanServer.ashx?callback=cb&key=" + key.Substring(2)));
        }

        [Fact]
        public void EventParamSetsGetsAndBroadcasts()
        {
            CryptoManager cryptoManager = new CryptoManager(Path.Combine(Service.ROOT, "src/BusinessService/App_Data/rsa.xml"));
            string data = cryptoManager.rsaEncrypt("token", BUSINESS.ToString(), "door", "false", 3).Replace("=", ".").Replace("+", "_").Replace("/", "-");
            Assert.Equal("{\"result\":true}", Service.get("eventParam.ashx?command=setEvent&eventParam=open&encryptedData=" + data));
            Assert.Equal("open", Service.get("eventParam.ashx?command=getEvent&businessId=1001&eventName=door"));
            Assert.Equal(new List<string> { "3" }, Service.query("SELECT changelist_id FROM event_params WHERE business_id=@b AND event_name='door'", "b", BUSINESS));
            string broadcast = cryptoManager.rsaEncrypt("token", BUSINESS.ToString(), "bell", 3).Replace("=", ".").Replace("+", "_").Replace("/", "-");
            Assert.Equal("{\"result\":true}", Service.get("eventParam.ashx?command=broadcast&eventParam=ring&encryptedData=" + broadcast));
        }

        [Fact]
        public void FacebookAlbumsAndLoginPage()
        {
            string albums = Service.get("getFacebook.ashx?isalbum=true&username=shopfront&token=abc");
            Assert.Contains("\"Summer window\"", albums);
            Assert.Contains("\"Opening day\"", albums);
            string photos = Service.get("getFacebook.ashx?albumid=5002");
            Assert.Contains("\"9003\"", photos);
            Assert.DoesNotContain("\"9001\"", photos);
            Assert.Contains("Login With Facebook", Service.get("getFacebookToken.ashx"));
        }
    }
}
