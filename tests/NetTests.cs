using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using LanriZo;
using LanriZo.Net.Tcp;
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
            server.OnReceive += (s, b) => { lock (atServer) atServer.Add(System.Text.Encoding.UTF8.GetString(b)); };
            client.OnReceive += (s, b) => { lock (atClient) atClient.Add(System.Text.Encoding.UTF8.GetString(b)); };
            Assert.True(server.OpenPort(port));
            Assert.True(client.ConnectServer("127.0.0.1", port));
            Assert.True(client.SendData(System.Text.Encoding.UTF8.GetBytes("one")));
            Assert.True(client.SendData(System.Text.Encoding.UTF8.GetBytes("two")));
            Assert.True(server.SendData(System.Text.Encoding.UTF8.GetBytes("back")));
            Wait(() => atServer.Count == 2 && atClient.Count == 1);
            Assert.Equal(new[] { "one", "two" }, atServer);
            Assert.Equal(new[] { "back" }, atClient);
            client.Close();
            server.Close();
        }

        internal static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        }
    }
}
