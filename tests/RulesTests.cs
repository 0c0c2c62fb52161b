/*
 * Unit tests of the pieces the connections are built on. They cover the RawPacket property
 * encoding, DataBlock framing put back together by DataBlockBuffer, and the id-list string helpers
 * in Common. They also cover the text round trip and equality of Client, equality of
 * ExtensionInterface, and DataSender resuming after a sequence. None of them needs a server; only
 * the last one opens a loopback socket.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Roundabout.Tests
{
    public class RulesTests
    {
        [Fact]
        public void PacketPropertiesReadBackAsWritten()
        {
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property(0, 9));
            // 1L << 40 does not fit in an int, and it must come back as the 8 bytes BitConverter
            // gives for the long.
            packet.Add(new RawPacket.Property(10, 1L << 40));
            packet.Add(new RawPacket.Property(4, "Room ä"));
            // With offset 1 and length 3, only bytes 2, 3 and 4 are stored.
            packet.Add(new RawPacket.Property(3, new byte[] { 1, 2, 3, 4, 5 }, 1, 3));

            RawPacket read = new RawPacket(packet.Data);
            Assert.Equal(9, read.GetType(0).ValueInt);
            Assert.Equal(System.BitConverter.GetBytes(1L << 40), read.GetType(10).Data);
            Assert.Equal("Room ä", read.GetType(4).ValueString);
            Assert.Equal(new byte[] { 2, 3, 4 }, read.GetType(3).Data);
            Assert.Equal(3, read.GetType(3).DataLength);
            // Asking for a type that is absent from the packet gives null.
            Assert.Null(read.GetType(5));
        }

        [Fact]
        public void BlocksComeOutWholeWhenTheyArriveInPieces()
        {
            DataBlock first = new DataBlock(1);
            first.AddData(Encoding.UTF8.GetBytes("first"));
            DataBlock second = new DataBlock(2);
            second.AddData(new byte[0]);
            List<byte> stream = new List<byte>(first.Encode());
            stream.AddRange(second.Encode());

            DataBlockBuffer buffer = new DataBlockBuffer();
            byte[] bytes = stream.ToArray();
            // After 10 bytes the first block is not complete yet, so ReadBlocks gives null. Bytes
            // 10 to 12 complete it, so the first block's encoding ends within the first 13 bytes.
            // The rest holds the second block, whose empty payload must still come out as a block
            // of its own.
            buffer.AddData(bytes, 10);
            Assert.Null(buffer.ReadBlocks());
            buffer.AddData(new List<byte>(bytes).GetRange(10, 3).ToArray(), 3);
            List<DataBlockBufferItem> blocks = buffer.ReadBlocks();
            Assert.Single(blocks);
            Assert.Equal("first", Encoding.UTF8.GetString(blocks[0].Data));
            buffer.AddData(new List<byte>(bytes).GetRange(13, bytes.Length - 13).ToArray(), bytes.Length - 13);
            blocks = buffer.ReadBlocks();
            Assert.Empty(Assert.Single(blocks).Data);
            Assert.Null(buffer.ReadBlocks());
        }

        [Fact]
        public void IdListsGiveBackWhatTheyWereGiven()
        {
            List<int> ids = new List<int> { 5, -1, 0, 123456789 };
            // -1 and 0 must survive the string round trip, and an empty list must give an empty
            // list back.
            Assert.Equal(ids, Common.StringToIdList(Common.IdListToString(ids)));
            Assert.Empty(Common.StringToIdList(Common.IdListToString(new List<int>())));

            List<Client> clients = new List<Client> { new Client { UniqueId = 7 }, new Client { UniqueId = 8 } };
            // UniqueIds are joined with "|".
            Assert.Equal("7|8", Common.ClientListToString(clients));
            // SENDDATA_ALL in the list selects every client. An unknown id such as 9 is skipped.
            Assert.Equal(clients, Common.IdListToClientList(clients, new List<int> { Common.SENDDATA_ALL }));
            Assert.Equal(new List<Client> { clients[1] }, Common.IdListToClientList(clients, new List<int> { 8, 9 }));
        }

        [Fact]
        public void ClientIdentityReadsBackFromItsText()
        {
            // A "|" inside CustomInfo must come back unchanged through ToString and FromString.
            Client client = new Client { Id = 3, UniqueId = -42, IP = "127.0.0.1", MAC = "00AA", UserName = "u", ComputerName = "c", CustomInfo = "a|b" };
            Client read = Client.FromString(client.ToString());
            Assert.Equal(client.ToString(), read.ToString());
            Assert.Equal("a|b", read.CustomInfo);
            // The read copy must be Equal to the original as well as print the same.
            Assert.Equal(client, read);
        }

        [Fact]
        public void ExtensionInterfacesAreTheSameByName()
        {
            // Equality and hashing go by name: a new instance named x is found in the set and one
            // named y is not.
            HashSet<ExtensionInterface> set = new HashSet<ExtensionInterface> { new ExtensionInterface(), new ExtensionInterface("x") };
            Assert.Contains(new ExtensionInterface("x"), set);
            Assert.DoesNotContain(new ExtensionInterface("y"), set);
        }

        [Fact]
        public void SenderSendsOnlyThePacketsAfterTheLastSent()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Client client = new Client();
            client.Connection = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                // Three one-byte packets are queued before the sender runs.
                DataSender sender = new DataSender(2, "Test");
                for (int i = 1; i <= 3; ++i)
                {
                    sender.Send(client, new byte[] { (byte)i });
                }
                // With LastSentSequence at 1, only packets 2 and 3 reach the peer, so the test
                // ties packet i to sequence i.
                client.LastSentSequence = 1;
                sender.Running = true;

                DataBlockBuffer buffer = new DataBlockBuffer();
                List<byte> received = new List<byte>();
                byte[] bytes = new byte[100];
                // TCP may split or join blocks, so the loop reads until both payload bytes have
                // arrived.
                while (received.Count < 2)
                {
                    buffer.AddData(bytes, peer.GetStream().Read(bytes, 0, bytes.Length));
                    foreach (DataBlockBufferItem item in buffer.ReadBlocks() ?? new List<DataBlockBufferItem>())
                    {
                        received.AddRange(item.Data);
                    }
                }
                Assert.Equal(new byte[] { 2, 3 }, received);
                // Once the queue has drained, LastSentSequence must have moved up to 3, the last
                // packet sent.
                sender.WaitQueue(1000);
                Assert.Equal(3, client.LastSentSequence);
                sender.Running = false;
            }
            client.Dispose();
            listener.Stop();
        }
    }
}
