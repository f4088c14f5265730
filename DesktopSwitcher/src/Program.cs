using System;
using System.Linq;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;

namespace DesktopSwitcher
{
    internal class Program
    {
        static IntPtr prevDesktop = IntPtr.Zero;
        static IntPtr winLogonDesktop = IntPtr.Zero;
        public static string pub_port = "54320";
        public static string sub_port = "54321";
        public static string APPDIR = "";

        private static void Main(string[] args)
        {
            Console.WriteLine("Desktop Switcher Application started.");

            APPDIR = AppDomain.CurrentDomain.BaseDirectory;


            try
            {
                pub_port = System.Configuration.ConfigurationManager.AppSettings.Get("Pub_Port") ?? pub_port;
            }
            catch { }

            try
            {
                sub_port = System.Configuration.ConfigurationManager.AppSettings.Get("Sub_Port") ?? sub_port;
            }
            catch { }

            Shared.zMQProvider = new ZMQProvider();
            Shared.pubSocket = Shared.zMQProvider.InitializePublisher(Convert.ToInt32(pub_port));
            Thread.Sleep(1000);

            var subscriberThread = new Thread(() => Shared.zMQProvider.Subscriber(Convert.ToInt32(sub_port)));
            subscriberThread.IsBackground = true;
            subscriberThread.Start();


            var subscriber2Thread = new Thread(() => Shared.zMQProvider.Subscriber2(Convert.ToInt32(sub_port) + 1));
            subscriber2Thread.IsBackground = true;
            subscriber2Thread.Start();
            Console.WriteLine("Listening msg...");


            winLogonDesktop = NativeMethods.OpenDesktop("Winlogon", 0, false, 0x0001);

            if (winLogonDesktop == IntPtr.Zero)
            {
                winLogonDesktop = NativeMethods.OpenDesktop("winsta0\\winlogon", 0, false, 0x0001);
            }

            logmsg(string.Format("WinLogon Desktop Id : {0}", winLogonDesktop));

            var monitor = new Thread(() => MonitorDesktopSwitchAndSendMsg());
            monitor.IsBackground = true;
            monitor.Start();




            string keyIn = string.Empty;

            do
            {
                keyIn = Console.ReadLine();
                if (keyIn == null) Thread.Sleep(Timeout.Infinite);
            } while (keyIn.ToLowerInvariant().Trim() != "-q");
        }

        static void MonitorDesktopSwitchAndSendMsg()
        {
            try
            {


                bool firstTry = true;
                string desktopstate = "default";
                while (true)
                {
                    Thread.Sleep(1000);
                    IntPtr currentDesktop = NativeMethods.OpenInputDesktop(0, true, NativeMethods.ACCESS_MASK.GENERIC_ALL);

                    checkRDPStart(System.IO.Path.Combine(APPDIR, "rdp.txt"));

                    logmsg(string.Format("Desktop Id :  {0}", currentDesktop));


                    var deskname = "";
                    try
                    {
                        if (currentDesktop != IntPtr.Zero)
                        {
                            const int UOI_NAME = 2;
                            const int MAXDESKTOPNAMELENGTH = 256;
                            byte[] buffer = new byte[MAXDESKTOPNAMELENGTH];
                            uint lpnLengthNeeded;
                            if (!NativeMethods.GetUserObjectInformationW(currentDesktop, UOI_NAME, buffer, MAXDESKTOPNAMELENGTH, out lpnLengthNeeded))
                            { 

                                deskname = string.Empty;
                            }
                            deskname = System.Text.Encoding.Unicode.GetString(buffer.Take((int)lpnLengthNeeded).ToArray()).Replace("\0", "");
                            if (deskname?.ToLowerInvariant() == "winlogon") desktopstate = "winlogon"; else desktopstate = "default";

                            Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"" + desktopstate + "\"}");
                            NativeMethods.CloseDesktop(currentDesktop);

                            continue;

                        }

                    }
                    catch
                    { }

                    if (currentDesktop == IntPtr.Zero)
                    {
                        desktopstate = "winlogon";
                    }
                    else desktopstate = "default";

                    if ((currentDesktop == IntPtr.Zero && prevDesktop != IntPtr.Zero) || currentDesktop == winLogonDesktop)
                    {
                        firstTry = true; desktopstate = "winlogon";
                    }
                    else if (currentDesktop != IntPtr.Zero && prevDesktop == IntPtr.Zero)
                    {
                        firstTry = true; desktopstate = "default";
                        var deskname1 = "";
                        try
                        {
                            const int UOI_NAME = 2;
                            const int MAXDESKTOPNAMELENGTH = 256;
                            byte[] buffer = new byte[MAXDESKTOPNAMELENGTH];
                            uint lpnLengthNeeded;
                            if (!NativeMethods.GetUserObjectInformationW(currentDesktop, UOI_NAME, buffer, MAXDESKTOPNAMELENGTH, out lpnLengthNeeded))
                            { 

                                deskname1 = string.Empty;

                            }
                            deskname1 = System.Text.Encoding.Unicode.GetString(buffer.Take((int)lpnLengthNeeded).ToArray()).Replace("\0", "");
                            if (deskname1?.ToLowerInvariant() == "winlogon") desktopstate = deskname1;
                        }
                        catch { }
                        logmsg(string.Format("WinLogon Desktop Id : {0} name : {1}", winLogonDesktop, deskname1));
                    }

                    prevDesktop = currentDesktop;
                    if (currentDesktop != IntPtr.Zero) NativeMethods.CloseDesktop(currentDesktop);

                    if (firstTry)
                    {
                        Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"" + desktopstate + "\"}");
                        firstTry = false;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"" + desktopstate + "\"}");
                    }


                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while Monitoring Desktop Switch.");
            }
        }

        private static void logmsg(string msg)
        {
            try
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(System.IO.Path.Combine(APPDIR, "WinLogonInfo.txt"), true))
                {
                    file.WriteLine(System.DateTime.Now.ToString("HH:mm.ss.fff") + " => " + msg);
                    file.Flush();
                    file.Close();
                }

            }
            catch (Exception ex)
            {
            }
        }
        static void checkRDPStart(string path)
        {
            if (System.IO.File.Exists(path))
            {
                logmsg("Message start-rdp found.");
                Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"start-rdp\"}", "start-rdp");

                logmsg("start-rdp sent.");
                try
                {
                    System.IO.File.Delete(path);
                }
                catch { }
            }
        }
    }

    internal class ZMQProvider
    {
        internal static string TOPIC = "win-desktop";
        internal void Subscriber(int port)
        {
            using var subSocket = new SubscriberSocket();
            subSocket.Connect($"tcp://127.0.0.1:{port}");
            subSocket.Subscribe(TOPIC);

            Console.WriteLine($"Subscribed to Topic {TOPIC} on port {port}.");

            while (true)
            {
                var topic = subSocket.ReceiveFrameString();
                var Msg = subSocket.ReceiveFrameString();
                Console.WriteLine("From Publisher: {0} {1}", topic, Msg);
                Console.WriteLine("Msg : {0}", Msg);

                if (Msg == "which_desktop" || !string.IsNullOrEmpty(Msg))
                {
                    var currentDesktop = NativeMethods.OpenInputDesktop(0, true, NativeMethods.ACCESS_MASK.GENERIC_ALL);
                    if (currentDesktop == IntPtr.Zero)
                    {
                        Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"winlogon\"}");
                        Console.WriteLine("Sending msg : Desktopn -> WinLogon");

                    }
                    else
                    {
                        Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"default\"}");
                        Console.WriteLine("Sending msg : Desktopn -> Default");
                        NativeMethods.CloseDesktop(currentDesktop);
                    }
                }

            }
        }
        internal void Subscriber2(int port)
        {
            using var subSocket = new SubscriberSocket();
            subSocket.Connect($"tcp://127.0.0.1:{port}");
            subSocket.Subscribe(TOPIC);

            Console.WriteLine($"Subscribed 2 to Topic {TOPIC} on port {port}.");

            while (true)
            {
                var topic = subSocket.ReceiveFrameString();
                var Msg = subSocket.ReceiveFrameString();
                Console.WriteLine("From Publisher 2 : {0} {1}", topic, Msg);

                Console.WriteLine("Msg 2 : {0}", Msg);

                if (Msg == "which_desktop" || !string.IsNullOrEmpty(Msg))
                {
                    var currentDesktop = NativeMethods.OpenInputDesktop(0, true, NativeMethods.ACCESS_MASK.GENERIC_ALL);
                    if (currentDesktop == IntPtr.Zero)
                    {
                        Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"winlogon\"}");
                        Console.WriteLine("Sending msg 2 : Desktopn -> WinLogon");

                    }
                    else
                    {
                        Shared.zMQProvider.PublishMessage(Shared.pubSocket, "{\"action\": \"switch\",\"desktop\": \"default\"}");
                        Console.WriteLine("Sending msg 2 : Desktopn -> Default");
                        NativeMethods.CloseDesktop(currentDesktop);
                    }
                }

            }
        }
        internal PublisherSocket InitializePublisher(int port)
        {
            var pubSocket = new PublisherSocket();
            pubSocket.Bind($"tcp://127.0.0.1:{port}");
            Console.WriteLine($"started publisher on port {port}.");
            return pubSocket;
        }
        internal PushSocket InitializePushSocket()
        {
            var pSocket = new PushSocket();
            pSocket.Bind("tcp://127.0.0.1:54320");
            return pSocket;
        }
        void Publisher(string msg)
        {

            using var PubSocket = new PublisherSocket();

            PubSocket.Bind("tcp://127.0.0.1:54321");

            PubSocket.SendMoreFrame(TOPIC)
                .SendFrame(msg);
            PubSocket.Unbind("tcp://127.0.0.1:54321");
        }
        internal void PublishMessage(PublisherSocket publisherSocket, string msg)
        {
            lock (publisherSocket)
                publisherSocket.SendMoreFrame(TOPIC)
                    .SendFrame(msg);
            Console.WriteLine("=> Topic : " + TOPIC + " msg : " + msg);
        }
        internal void PushMessage(PushSocket pSocket, string msg)
        {
            pSocket.SendMoreFrame(TOPIC)
                .SendFrame(msg);
            Console.WriteLine("Push => Topic : " + TOPIC + " msg : " + msg);
        }

        internal void PublishMessage(PublisherSocket publisherSocket, string msg, string topic)
        {
            lock (publisherSocket)
                publisherSocket.SendMoreFrame(topic)
                    .SendFrame(msg);
            Console.WriteLine("=> Topic : " + topic + " msg : " + msg);
            logmsg("=> Topic : " + topic + " msg : " + msg);
        }

        void logmsg(string msg)
        {
            try
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(System.IO.Path.Combine(Program.APPDIR, "messages.txt"), true))
                {
                    file.WriteLine(System.DateTime.Now.ToString("HH:mm.ss.fff") + " => " + msg);
                    file.Flush();
                    file.Close();
                }

            }
            catch (Exception ex)
            {
            }
        }

    }

    static class Shared
    {
        internal static PublisherSocket pubSocket;
        internal static ZMQProvider zMQProvider;
        internal static PushSocket pushSocket;

    }
}
