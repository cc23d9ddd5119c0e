/*
 * Tests the player socket by acting as a station over TCP. send encodes length-prefixed binary
 * messages, receive turns the server's replies into comma-joined text, and connect waits until the
 * service has run fifteen seconds, then opens a connection and completes the init handshake. The
 * first test splits one init message across two writes. The second reports status values, checks
 * that commands issued through the SOAP service arrive on the socket and that the reports show in
 * station status, then closes and expects the socket flag to drop to zero.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace BusinessService.Tests
{
    // A station on the player socket (TCP port 80 on the socketIp setting), in the zeta framing.
    public class SocketTests
    {
        private static void send(BinaryWriter i_writer, string i_function, params object[] i_args)
        {
            // Each message opens with the signature's length as a short and its four ASCII bytes,
            // then the function name in the same short-length form; BinaryWriter writes these
            // shorts little-endian.
            i_writer.Write((short)4);
            i_writer.Write(Encoding.ASCII.GetBytes("zeta"));
            i_writer.Write((short)i_function.Length);
            i_writer.Write(Encoding.ASCII.GetBytes(i_function));
            i_writer.Write((byte)i_args.Length);
            foreach (object arg in i_args)
            {
                // Each argument is tagged: 0 then a four-byte int, or 1 then a short length and
                // ASCII text; anything not an int is cast to string, so other types throw
                // InvalidCastException.
                if (arg is int)
                {
                    i_writer.Write((byte)0);
                    i_writer.Write((int)arg);
                }
                else
                {
                    i_writer.Write((byte)1);
                    i_writer.Write((short)((string)arg).Length);
                    i_writer.Write(Encoding.ASCII.GetBytes((string)arg));
                }
            }
            // Flushing pushes the bytes onto the stream before the caller waits for a reply.
            i_writer.Flush();
        }

        // one message from the server: function name and string arguments
        internal static string receive(BinaryReader i_reader)
        {
            // Server messages carry no signature: a short-length name, a one-byte count, then
            // tagged arguments, each appended after a comma, so name "reboot" with string "now"
            // yields "reboot,now" and a bare name stays alone.
            string message = new string(i_reader.ReadChars(i_reader.ReadInt16()));
            int count = i_reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                message += "," + (i_reader.ReadByte() == 0 ? i_reader.ReadInt32().ToString() : new string(i_reader.ReadChars(i_reader.ReadInt16())));
            }
            return message;
        }

        // a station that the service has accepted on the player socket
        internal static TcpClient connect(int i_businessId, int i_stationId, out BinaryWriter o_writer, out BinaryReader o_reader)
        {
            // If the service started six seconds ago this sleeps nine; once fifteen seconds have
            // passed the span is negative and no sleep happens.
            TimeSpan wait = Service.started.AddSeconds(15) - DateTime.Now;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            TcpClient client = new TcpClient("127.0.0.1", 80);
            // A twenty-second timeout makes a read throw an IOException rather than block forever
            // when the server stays silent.
            client.ReceiveTimeout = 20000;
            o_writer = new BinaryWriter(client.GetStream());
            o_reader = new BinaryReader(client.GetStream(), Encoding.ASCII);
            // The handshake must be answered before other messages; any other reply fails the
            // assertion inside connect.
            send(o_writer, "init", i_businessId, "VelveTra_BusinessesA", i_stationId, "2.1", "3.5", "127.0.0.1");
            Assert.Equal("init_accepted", receive(o_reader));
            return client;
        }

        [Fact]
        public void AnInitArrivingInTwoPiecesIsAccepted()
        {
            MemoryStream message = new MemoryStream();
            send(new BinaryWriter(message), "init", 1003, "VelveTra_BusinessesA", 3, "2.1", "3.5", "127.0.0.1");
            // The whole encoded message is taken as bytes so it can be written in two chosen
            // ranges.
            byte[] bytes = message.ToArray();
            TimeSpan wait = Service.started.AddSeconds(15) - DateTime.Now;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            using (TcpClient client = new TcpClient("127.0.0.1", 80))
            {
                client.ReceiveTimeout = 20000;
                // the first piece ends inside the signature, so the second comes while bytes are unread
                client.GetStream().Write(bytes, 0, 4);
                // The pause makes it likely the server reads the two pieces separately.
                Thread.Sleep(500);
                client.GetStream().Write(bytes, 4, bytes.Length - 4);
                Assert.Equal("init_accepted", receive(new BinaryReader(client.GetStream(), Encoding.ASCII)));
            }
        }

        [Fact]
        public void StationConnectsReportsReceivesCommandsAndIsReleased()
        {
            BinaryWriter writer;
            BinaryReader reader;
            TcpClient client = connect(Service.BUSINESS, 1, out writer, out reader);
            send(writer, "setStatus", "playing");
            send(writer, "setTotalMemory", 2048);
            send(writer, "runningTime", 60);
            send(writer, "os", "linux");
            send(writer, "caching", "done");

            // A command sent through SOAP to station 1 arrives as one socket message joining
            // command and parameter.
            Service.soap("StationService.asmx", "sendCommand", "i_businessId", Service.BUSINESS, "branchStationId", 1, "i_command", "reboot", "i_param1", "now");
            Assert.Equal("reboot,now", receive(reader));
            Service.soap("StationService.asmx", "broadcastCommand", "i_businessId", Service.BUSINESS, "i_command", "refresh");
            Assert.Equal("refresh", receive(reader));

            XmlElement status = Service.station(1);
            Assert.Equal("1", status.GetAttribute("socket"));
            Assert.Equal("playing", status.GetAttribute("status"));
            Assert.Equal("2048", status.GetAttribute("totalMemory"));
            Assert.Equal("linux", status.GetAttribute("os"));
            Assert.Contains("1001", Service.soap("StationService.asmx", "getBusinessesWithScreens", "i_password", Service.WEBSERVICE_PASSWORD).InnerText);
            Assert.Contains("1001:", Service.get("getActivePlayers.ashx?password=" + Service.WEBSERVICE_PASSWORD));

            // After closing, the two-second pause gives the service time to notice before its
            // status is read.
            client.Close();
            Thread.Sleep(2000);
            Assert.Equal("0", Service.station(1).GetAttribute("socket"));
        }
    }
}
