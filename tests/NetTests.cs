using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using LanriZo;
using LanriZo.Net;
using LanriZo.Net.Tcp;
using LanriZo.Net.Tcp.Client;
using LanriZo.Net.Tcp.Server;
using LanriZo.Net.Udp;
using Xunit;

namespace LanriZo.Tests
{
    public class NetTests
    {
        [Fact]
        public void TcpClassExchangesMessagesBothWays()
        {
            int port = ZenroTorNetTools.GetNetNullPort();
            ZenroTorTcpClass server = new ZenroTorTcpClass();
            ZenroTorTcpClass client = new ZenroTorTcpClass();
            List<string> atServer = new List<string>(), atClient = new List<string>();
            server.OnReceive += (s, b) => { lock (atServer) atServer.Add(Text(b)); };
            client.OnReceive += (s, b) => { lock (atClient) atClient.Add(Text(b)); };
            Assert.True(server.OpenPort(port));
            Assert.True(client.ConnectServer("127.0.0.1", port));
            Assert.True(client.SendData(Bytes("one")));
            Assert.True(client.SendData(Bytes("two")));
            Assert.True(server.SendData(Bytes("back")));
            Wait(() => atServer.Count == 2 && atClient.Count == 1);
            Assert.Equal(new[] { "one", "two" }, atServer);
            Assert.Equal(new[] { "back" }, atClient);
            client.Close();
            server.Close();
        }

        [Fact]
        public void ServerKnowsClientsByIdAndSendsToOneAndAll()
        {
            int port = ZenroTorNetTools.GetNetNullPort();
            ZenroTorTcpServerClass server = new ZenroTorTcpServerClass(port);
            List<string> events = new List<string>();
            server.OnConnected += (s, c) => { lock (events) events.Add("connected"); };
            server.OnReceive += (s, d) => { lock (events) events.Add(((ZenroTorTcpServerClientItemClass)s).ID + ":" + Text(d)); };
            server.OnConnectClose += (s, e) => { lock (events) events.Add("closed"); };
            Assert.True(server.StartService());

            ZenroTorTcpClientClass a = new ZenroTorTcpClientClass(), b = new ZenroTorTcpClientClass();
            List<string> atA = new List<string>(), atB = new List<string>();
            a.OnReceive += (s, d) => { lock (atA) atA.Add(Text(d)); };
            b.OnReceive += (s, d) => { lock (atB) atB.Add(Text(d)); };
            bool bClosed = false;
            b.OnConnectClose += (s, e) => bClosed = true;
            Assert.True(a.ConnectToServer("127.0.0.1", port));
            Assert.True(b.ConnectToServer("127.0.0.1", port));
            Assert.Equal(a.PSocket.LocalEndPoint.ToString(), a.ID);
            Wait(() => server.ClientList.Count == 2);

            Assert.True(a.SendData(Bytes("hello")));
            Assert.True(server.SendDataTo(Bytes("to a"), a.ID));
            Assert.False(server.SendDataTo(Bytes("nobody"), "no such id"));
            server.SendDataToAll(Bytes("all"));
            Wait(() => atA.Count == 2 && atB.Count == 1 && events.Count == 3);
            Assert.Equal(new[] { "to a", "all" }, atA);
            Assert.Equal(new[] { "all" }, atB);
            Assert.Contains(a.ID + ":hello", events);

            server.GetClientItem(b.ID).Close();
            Wait(() => bClosed && events.Contains("closed"));
            Assert.True(bClosed);
            Assert.False(b.IsConnected);
            Assert.Single(server.ClientList);
            a.Close();
            server.CloseService();
        }

        [Fact]
        public void ServerReadsLongAndEmptyMessagesAndDropsANegativeLength()
        {
            int port = ZenroTorNetTools.GetNetNullPort();
            ZenroTorTcpServerClass server = new ZenroTorTcpServerClass(port);
            List<byte[]> got = new List<byte[]>();
            bool closed = false;
            server.OnReceive += (s, d) => { lock (got) got.Add(d); };
            server.OnConnectClose += (s, e) => closed = true;
            Assert.True(server.StartService());
            System.Net.Sockets.Socket raw = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            raw.Connect(IPAddress.Loopback, port);
            byte[] message = Data(10000);
            raw.Send(BitConverter.GetBytes(message.Length));
            raw.Send(message);
            raw.Send(BitConverter.GetBytes(0));
            Wait(() => got.Count == 2);
            Assert.Equal(message, got[0]);
            Assert.Empty(got[1]);

            raw.Send(BitConverter.GetBytes(-1));
            Wait(() => closed);
            Assert.True(closed);
            Assert.Empty(server.ClientList);
            raw.Close();
            server.CloseService();
        }

        [Fact]
        public void ClientCannotConnectWhereNoServerListens()
        {
            ZenroTorTcpClientClass c = new ZenroTorTcpClientClass();
            Assert.False(c.ConnectToServer("127.0.0.1", ZenroTorNetTools.GetNetNullPort()));
            Assert.False(c.ConnectToServer("not an ip", 80));
        }

        [Fact]
        public void UdpClassSplitsAndJoinsData()
        {
            ZenroTorUdpClass sender = new ZenroTorUdpClass(), receiver = new ZenroTorUdpClass();
            Assert.True(sender.OpenPort());
            Assert.True(receiver.OpenPort());
            Assert.True(sender.Start());
            Assert.True(receiver.Start());
            receiver.JoinMulticastGroup(IPAddress.Parse("239.1.2.3"));
            List<byte[]> got = new List<byte[]>();
            List<string> results = new List<string>();
            receiver.OnRecvData += (s, d) => { lock (got) got.Add(d.DataByte); };
            sender.OnSendFinish += (s, d) => { lock (results) results.Add("finish"); };
            sender.OnSendError += (s, d) => { lock (results) results.Add("error"); };
            bool? channel = null;
            sender.OnCreateChannel += (ip, ok) => channel = ok;
            IPEndPoint to = new IPEndPoint(IPAddress.Loopback, receiver.Port);

            sender.CreateChannel(to);
            Wait(() => channel != null);
            Assert.True(channel);

            byte[] data = Data(3000);
            sender.SendData(data, to);
            CysabexUdpSendData pro = new CysabexUdpSendData();
            pro.Id = Guid.NewGuid().ToString("N");
            pro.SendByte = Data(2500);
            pro.SendToIpendPoint = to;
            sender.SendData_Pro(pro);
            Wait(() => got.Count == 2 && results.Count == 2);
            Assert.Equal(new[] { "finish", "finish" }, results);
            Assert.Equal(data, got[0]);
            Assert.Equal(pro.SendByte, got[1]);

            // A last packet that is not acknowledged at first is sent again.
            ZenroTorUdpClass late = new ZenroTorUdpClass();
            late.OpenPort();
            late.OnRecvData += (s, d) => { lock (got) got.Add(d.DataByte); };
            ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(1500); late.Start(); });
            sender.SendData(Data(10), new IPEndPoint(IPAddress.Loopback, late.Port));
            Assert.Equal("finish", results[2]);
            late.CloseProt();

            // Only the packet type is read from the network, no other serialized object.
            List<Exception> errors = new List<Exception>();
            receiver.OnReceiveError += (s, e) => { lock (errors) errors.Add(e); };
            SendForeignObject(receiver.Port);
            Wait(() => errors.Count > 0);
            Assert.IsType<System.Runtime.Serialization.SerializationException>(errors[0]);

            receiver.CloseProt();
            sender.SendData(Data(10), to);
            Assert.Equal("error", results[3]);
            sender.CloseProt();
        }

        [Fact]
        public void UdpClientSendsSplitDataToAnother()
        {
            ZenroTorUdpClient sender = new ZenroTorUdpClient(), receiver = new ZenroTorUdpClient(ZenroTorNetTools.GetNetNullPort());
            Assert.True(receiver.IsOpenPort);
            Assert.True(receiver.StartService());
            ZenroTorUdpDataClass got = null;
            receiver.OnRecvData += (s, d) => got = d;
            List<string> results = new List<string>();
            sender.OnSendFinish += (s, d) => results.Add("finish");
            sender.OnSendError += (s, d) => results.Add("error");
            Assert.False(sender.CreateChannel("bad ip", receiver.Port));

            // The sender's own receive service runs while it sends and stays quiet afterwards.
            List<Exception> errors = new List<Exception>();
            sender.OnReceiveError += (s, e) => { lock (errors) errors.Add(e); };
            receiver.OnReceiveError += (s, e) => { lock (errors) errors.Add(e); };
            Assert.True(sender.StartService());
            sender.SendDataLength = 700;
            byte[] data = Data(2100);
            sender.SendData(data, new IPEndPoint(IPAddress.Loopback, receiver.Port));
            Wait(() => got != null);
            Assert.Equal(data, got.DataByte);
            Assert.Equal(new[] { "finish" }, results);
            Thread.Sleep(2000);
            Assert.Empty(errors);

            // Only the packet type is read from the network, no other serialized object.
            SendForeignObject(receiver.Port);
            Wait(() => errors.Count > 0);
            Assert.IsType<System.Runtime.Serialization.SerializationException>(errors[0]);

            sender.SendData(data, new IPEndPoint(IPAddress.Loopback, ZenroTorNetTools.GetNetNullPort()));
            Assert.Equal(new[] { "finish", "error" }, results);

            // A last packet that is not acknowledged at first is sent again.
            ZenroTorUdpClient late = new ZenroTorUdpClient();
            ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(2000); late.StartService(); });
            sender.SendData(Data(10), new IPEndPoint(IPAddress.Loopback, late.Port));
            Assert.Equal(new[] { "finish", "error", "finish" }, results);
        }

        [Fact]
        public void WebClassGetsPostsAndUploads()
        {
            int port = ZenroTorNetTools.GetNetNullPort();
            string prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            ThreadPool.QueueUserWorkItem(o =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    string body = new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd();
                    bool ok = ctx.Request.Url.AbsolutePath != "/missing";
                    ctx.Response.StatusCode = ok ? 200 : 404;
                    byte[] reply = Bytes(ctx.Request.HttpMethod.ToUpper() + " " + ctx.Request.ContentType + " " + body);
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                Assert.Equal("GET text/plain ", ZenroTorWebClass.Get(prefix + "page", ZenroTorWebClass.ContentType.Text));
                Assert.Equal("POST application/json {\"a\":1}", ZenroTorWebClass.Post(prefix, "{\"a\":1}", ZenroTorWebClass.ContentType.Json));
                Assert.Null(ZenroTorWebClass.Get(prefix + "missing", ZenroTorWebClass.ContentType.Default));

                string file = System.IO.Path.GetTempFileName();
                System.IO.File.WriteAllText(file, "file body");
                string up = ZenroTorWebClass.UploadFile(prefix + "up", file);
                Assert.StartsWith("POST multipart/form-data", up);
                Assert.Contains("file body", up);
                listener.Stop();
                Assert.Equal("{\"Value\":\"ERROR\"}", ZenroTorWebClass.UploadFile(prefix + "up", file));
            }
            finally { listener.Close(); }
        }

        static void SendForeignObject(int port)
        {
            using (System.Net.Sockets.UdpClient u = new System.Net.Sockets.UdpClient())
            {
                byte[] b = ObjectConvert.ObjectToBytes(new Uri("http://localhost/"));
                u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        internal static string Text(byte[] b) { return System.Text.Encoding.UTF8.GetString(b); }
        internal static byte[] Bytes(string s) { return System.Text.Encoding.UTF8.GetBytes(s); }
        internal static byte[] Data(int n)
        {
            byte[] d = new byte[n];
            new Random(n).NextBytes(d);
            return d;
        }

        internal static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        }
    }
}
