/*
 * Checks the service's in-memory rules by building its classes directly, with no HTTP or database
 * involved. A reflection helper reads or overwrites private fields, so tests can age a station's
 * receive time or a cache entry's last use instead of waiting. Two tests still sleep past a
 * one-second boundary. One test opens a loopback socket and installs a hand-built HttpContext with
 * an in-process session, so that closing the socket can write into it; that context is cleared
 * again before the assertions run.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using BusinessService;
using SocketNamespace;
using Xunit;

namespace BusinessService.Tests
{
    // The rules that the jobs rest on, tried without a running service.
    public class RuleTests
    {
        /// <summary>
        /// Reads a private instance field by name, and first overwrites it when i_value is
        /// non-null. A null i_value therefore only reads, so this helper can't set a field to null.
        /// GetField searches the object's runtime type with NonPublic and Instance only. A name
        /// that isn't found there gives a null FieldInfo, and the next line throws.
        /// </summary>
        private static object privateField(object i_object, string i_name, object i_value = null)
        {
            FieldInfo field = i_object.GetType().GetField(i_name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (i_value != null)
                field.SetValue(i_object, i_value);
            return field.GetValue(i_object);
        }

        [Fact]
        public void StationKeyIsValidOnlyWithItsKeyAndBeforeExpiry()
        {
            // With these arguments the key is expected to be five characters long and to expire
            // within the 1.2 seconds slept below.
            StationKey stationKey = new StationKey(7, 3, 1, null);
            Assert.Equal(5, stationKey.key.Length);
            Assert.False(stationKey.isValid("wrong"));
            Assert.True(stationKey.isValid(stationKey.key));
            // Sleeping past the expiry shows that isValid checks the time as well as the key text.
            Thread.Sleep(1200);
            Assert.False(stationKey.isValid(stationKey.key));
        }

        [Fact]
        public void IpAbusedAfterMoreThanThirtyBusinesses()
        {
            IpAbused ipAbused = new IpAbused();
            // The first thirty distinct business ids are all accepted without being flagged.
            for (int i = 1; i <= 30; i++)
            {
                Assert.False(ipAbused.addBusiness(i));
            }
            // Repeating id 30 does not count again, so duplicates don't raise the count; only the
            // 31st distinct id makes addBusiness answer true.
            Assert.False(ipAbused.addBusiness(30));
            Assert.True(ipAbused.addBusiness(31));
        }

        [Fact]
        public void CanAddPlayerUpToTheBusinessMaximum()
        {
            BusinessPlayers businessPlayers = new BusinessPlayers(1, null, null);
            // Eight stations are added. With the maximum of 10 passed below, adding 2 more (8 + 2
            // = 10) is allowed, but adding 3 (8 + 3 = 11) is not.
            for (int i = 1; i <= 8; i++)
            {
                businessPlayers.addPlayer(i, "station" + i, false);
            }
            Assert.True(businessPlayers.canAddPlayer(2, 10));
            Assert.False(businessPlayers.canAddPlayer(3, 10));
        }

        [Fact]
        public void ConnectionCountWithAppVersionFilterCountsTheSameVersion()
        {
            BusinessPlayers businessPlayers = new BusinessPlayers(1, null, null);
            businessPlayers.addPlayer(1, "a", false);
            businessPlayers.addPlayer(2, "b", false);
            businessPlayers.addPlayer(3, "c", false);
            // The app versions are 2.1, 2.1.5 and 2.2. The test expects the filter "2.1" to count
            // the first two stations, and "*" to count all three.
            businessPlayers.register(1, 2, null, "2.1", "3.5", null);
            businessPlayers.register(2, 2, null, "2.1.5", "3.5", null);
            businessPlayers.register(3, 2, null, "2.2", "3.5", null);
            // The sleep puts every status report more than a second after registration, so each
            // report counts as activity.
            Thread.Sleep(1100);
            businessPlayers.updatePlayerStatus(1, "ok", 1, "1", 1, "linux", "");
            businessPlayers.updatePlayerStatus(2, "ok", 1, "1", 1, "linux", "");
            businessPlayers.updatePlayerStatus(3, "ok", 1, "1", 1, "linux", "");
            // 60 is the duration window, and all three reports fall inside it.
            Assert.Equal(2, businessPlayers.getConnectionCount(60, "2.1"));
            Assert.Equal(3, businessPlayers.getConnectionCount(60, "*"));
        }

        [Fact]
        public void StationIdleLongerThanTheCallersHoursMayBeDeleted()
        {
            BusinessPlayers businessPlayers = new BusinessPlayers(1, null, null);
            businessPlayers.addPlayer(1, "a", false);
            businessPlayers.addPlayer(2, "b", false);
            // Only station 1's last receive time is moved two hours back through reflection, so
            // both answers below turn on that one stale time.
            Hashtable players = (Hashtable)privateField(businessPlayers, "m_players");
            privateField(players[1], "m_receiveTime", DateTime.Now.AddHours(-2));
            Assert.True(businessPlayers.allowDeleteStation(1));
            Assert.False(businessPlayers.allowDeleteStation(2));
        }
    
        [Fact]
        public void ClosingAStationSocketKeepsAppAndAirVersionsApart()
        {
            // Port 0 lets the OS pick a free port. The accepted server-side socket is wrapped in a
            // SocketPacket, and the listener can stop because the connection already exists.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            SocketPacket socketPacket = new SocketPacket(listener.AcceptSocket(), null, null);
            listener.Stop();
            Player player = new Player(1, 1, "a", false, null);
            player.register(1, socketPacket, "2.1", "3.5", null);

            // A minimal HttpContext with an in-process session is made current only while close
            // runs, and the versions are read back from that session afterwards. Setting Current
            // back to null keeps the context from reaching later code on this thread.
            HttpContext context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 10, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            socketPacket.close();
            HttpContext.Current = null;
            client.Close();

            // After close the player is disconnected, and the session holds 2.1 as appVersion and
            // 3.5 as airVersion, the same order that register received them in.
            Assert.False(player.connected);
            Assert.Equal("2.1", context.Session["appVersion"]);
            Assert.Equal("3.5", context.Session["airVersion"]);
        }

        [Fact]
        public void ClearOldCachingReleasesOnlyExpiredEntries()
        {
            BusinessCaching businessCaching = new BusinessCaching();
            XmlDocument document = new XmlDocument();
            // Each cache entry carries a table of primary keys. Only the old entry has its last
            // use moved 31 seconds back, so the test assumes the age limit is no more than 31
            // seconds.
            businessCaching.setSqlCaching("old", document.CreateElement("Table"), new Hashtable { { 1, true } });
            businessCaching.setSqlCaching("recent", document.CreateElement("Table"), new Hashtable { { 2, true } });
            Hashtable entries = (Hashtable)privateField(businessCaching, "m_sqlCaching");
            privateField(entries["old"], "m_lastUse", DateTime.Now.AddSeconds(-31));

            businessCaching.clearOldCaching();

            // The recent entry survives with its primary keys intact.
            Assert.Null(businessCaching.getSqlCaching("old"));
            Assert.NotNull(businessCaching.getSqlCaching("recent"));
            Assert.True(businessCaching.getSqlPks("recent").Contains(2));
        }
    }
}
