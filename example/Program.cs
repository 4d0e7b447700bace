using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading;
using LanriZo;
using LanriZo.Data;
using LanriZo.Drawing;
using LanriZo.Net.Tcp;
using LanriZo.Net.Udp;

// Calls the library's jobs end to end on input it makes itself and prints the results.
class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Tools
        byte[] text = Encoding.UTF8.GetBytes(new string('x', 1000));
        byte[] packed = CysabexTools.DataCompress(text);
        Console.WriteLine("gzip: 1000 -> " + packed.Length + " -> " + CysabexTools.DataDecompress(packed).Length + " bytes");
        Console.WriteLine("pinyin initials of 中国人: " + CysabexTools.GetChineseCode("中国人"));
        Console.WriteLine("IsLetter(\"abc.1\"): " + CysabexTools.IsLetter("abc.1"));

        // Images
        Bitmap bmp = new Bitmap(200, 100);
        using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
        Console.WriteLine("thumbnail of 200x100 within 60x60: " + ImageConvert.ResetImage(bmp, 60, 60).Size);
        byte[] jpeg = ImageConvert.GetImageCompressByte((Image)bmp.Clone(), 40);
        Console.WriteLine("jpeg at quality 40: " + jpeg.Length + " bytes, back to " + ImageConvert.GetImageDeCompress(jpeg).Size);
        try
        {
            string rtf = RichTextBoxImageConvert.ImageToRichTextBox2(bmp);
            Console.WriteLine("rtf: " + rtf.Substring(0, 40) + "...");
        }
        catch (EntryPointNotFoundException e)
        {
            Console.WriteLine("rtf: not available here (" + e.Message.Split(' ')[0] + " is missing from libgdiplus)");
        }

        // TCP
        int port = ZenroTorNetTools.GetNetNullPort();
        ZenroTorTcpClass server = new ZenroTorTcpClass(), client = new ZenroTorTcpClass();
        ManualResetEvent got = new ManualResetEvent(false);
        server.OnReceive += (s, b) => { Console.WriteLine("tcp server got: " + Encoding.UTF8.GetString(b)); got.Set(); };
        server.OpenPort(port);
        Console.WriteLine("tcp connected: " + client.ConnectServer("127.0.0.1", port));
        client.SendData(Encoding.UTF8.GetBytes("hello over tcp"));
        got.WaitOne(5000);
        client.Close();
        server.Close();

        // UDP: 5000 bytes split into 1024-byte packets and joined again
        ZenroTorUdpClass a = new ZenroTorUdpClass(), b2 = new ZenroTorUdpClass();
        a.OpenPort(); b2.OpenPort(); a.Start(); b2.Start();
        ManualResetEvent joined = new ManualResetEvent(false);
        b2.OnRecvData += (s, d) => { Console.WriteLine("udp got " + d.DataByte.Length + " bytes, first: " + d.DataByte[0]); joined.Set(); };
        a.OnSendFinish += (s, d) => Console.WriteLine("udp send finished");
        byte[] data = new byte[5000];
        for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 251);
        a.SendData(data, new IPEndPoint(IPAddress.Loopback, b2.Port));
        joined.WaitOne(5000);
        a.CloseProt(); b2.CloseProt();

        // SQL Server round trip, when a connection string is given (example/run.sh starts the stand-in)
        if (args.Length > 0)
        {
            SqlDBb db = new SqlDBb(args[0]);
            db.ModifyDataBase("create table fruit (id integer primary key, name nvarchar(20))");
            db.InsertData("fruit", new[] { "id", "name" }, new object[] { 1, "apple" });
            db.InsertData("fruit", new[] { "id", "name" }, new object[] { 2, "pear" });
            db.ModifyData("fruit", "id", "2", new[] { "name" }, new object[] { "plum" });
            foreach (System.Data.DataRow r in db.DTList("select id, name from fruit order by id").Rows)
                Console.WriteLine("sql row: " + r["id"] + " " + r["name"]);
            Console.WriteLine("sql count: " + db.GetDataTableCount("fruit"));
        }
    }
}
