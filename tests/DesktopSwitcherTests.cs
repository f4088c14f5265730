using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using NetMQ;
using NetMQ.Sockets;
using Xunit;

namespace Tests
{
    // The NetMQ ports are fixed: these tests and the agent's WebRTC tests take turns
    [CollectionDefinition("zmq", DisableParallelization = true)]
    public class ZmqCollection : ICollectionFixture<WebRtcAppPublishers> { }

    // The WebRTC app's two publishers, bound for the whole collection as the app holds them: a zmq that reconnects
    // to a port nobody listens on can connect to itself and leave that port in TIME_WAIT, unbindable for a minute
    public class WebRtcAppPublishers : IDisposable
    {
        /// <summary>
        /// '@' binds. These are the ports zmq connects its subscribers to, and 54320 is its own
        /// publisher.
        /// </summary>
        public readonly PublisherSocket First = new PublisherSocket("@tcp://127.0.0.1:54321");
        public readonly PublisherSocket Second = new PublisherSocket("@tcp://127.0.0.1:54322");

        public void Dispose()
        {
            First.Dispose();
            Second.Dispose();
        }
    }

    [Collection("zmq")]
    public class DesktopSwitcherTests : IDisposable
    {
        readonly string dir = Programs.Bin("DesktopSwitcher");
        readonly string desktopFile = Path.Combine(Programs.NewFolder(), "desktop");
        readonly StringBuilder output = new StringBuilder();
        readonly SubscriberSocket subscriber = new SubscriberSocket();
        readonly Process zmq;
        readonly WebRtcAppPublishers app;

        public DesktopSwitcherTests(WebRtcAppPublishers app)
        {
            this.app = app;
            // These files live in the shared build folder; deleting them keeps one test's files
            // from counting in the next.
            foreach (string file in new[] { "WinLogonInfo.txt", "messages.txt", "rdp.txt" })
                File.Delete(Path.Combine(dir, file));
            File.WriteAllText(desktopFile, "Default");
            zmq = Programs.Start(Path.Combine(dir, "zmq"), "", dir, output, ("INPUT_DESKTOP_FILE", desktopFile));
            Programs.WaitFor(() => Programs.Text(output).Contains("started publisher"), 10);   // connect once zmq listens, for the same reason
            subscriber.Connect("tcp://127.0.0.1:54320");
        }

        public void Dispose()
        {
            if (!zmq.HasExited)
                zmq.Kill();
            subscriber.Dispose();
        }

        // Waits for a message on the topic whose text contains the part
        bool Receive(string topic, string part, int seconds = 6)
        {
            // A message is a topic frame sent with more to follow, then the text. The text is read
            // at once, and other topics or texts are skipped.
            var until = DateTime.Now.AddSeconds(seconds);
            string frame, message;
            while (DateTime.Now < until)
                if (subscriber.TryReceiveFrameString(TimeSpan.FromMilliseconds(500), out frame))
                {
                    message = subscriber.ReceiveFrameString();
                    if (frame == topic && message.Contains(part))
                        return true;
                }
            return false;
        }

        [Fact]
        public void PublishesTheInputDesktopAsItSwitches()
        {
            subscriber.Subscribe("win-desktop");
            // Desktop names are published in lower case.
            Assert.True(Receive("win-desktop", "{\"action\": \"switch\",\"desktop\": \"default\"}"));
            File.WriteAllText(desktopFile, "Winlogon");
            Assert.True(Receive("win-desktop", "\"desktop\": \"winlogon\""));
            File.WriteAllText(desktopFile, "Default");
            Assert.True(Receive("win-desktop", "\"desktop\": \"default\""));
            // An empty desktop file reads as the logon desktop.
            File.WriteAllText(desktopFile, "");
            Assert.True(Receive("win-desktop", "\"desktop\": \"winlogon\""));
        }

        [Fact]
        public void AnswersWhichDesktopFromEitherPublisher()
        {
            subscriber.Subscribe("win-desktop");
            // Sent again on each try: a PUB socket drops messages until the subscriber's
            // connection is up.
            Assert.True(Programs.WaitFor(() =>
            {
                app.First.SendMoreFrame("win-desktop").SendFrame("which_desktop");
                // "Sending msg" answers the first publisher, and "Sending msg 2" answers the
                // second.
                return Programs.Text(output).Contains("Sending msg : Desktopn -> Default");
            }, 10));
            File.WriteAllText(desktopFile, "");
            Assert.True(Programs.WaitFor(() =>
            {
                app.Second.SendMoreFrame("win-desktop").SendFrame("which_desktop");
                return Programs.Text(output).Contains("Sending msg 2 : Desktopn -> WinLogon");
            }, 10));
            Assert.True(Receive("win-desktop", "\"desktop\": \"winlogon\""));
        }

        [Fact]
        public void AnswersBothPublishersAtOnceAndClosesEachDesktopItOpens()
        {
            // Counts zmq's descriptors open on /dev/null, which this test takes as its open
            // desktops.
            int OpenDesktops() => new DirectoryInfo("/proc/" + zmq.Id + "/fd").GetFileSystemInfos().Count(fd => fd.LinkTarget == "/dev/null");
            subscriber.Subscribe("win-desktop");
            // Waits for startup to finish, so the baseline is taken once startup's descriptors are
            // open.
            Programs.WaitFor(() => File.Exists(Path.Combine(dir, "WinLogonInfo.txt")), 5);
            int before = OpenDesktops();
            // Floods both publishers with 2000 requests per round for about 4 seconds. WaitFor
            // returning false is the expected outcome.
            Programs.WaitFor(() =>
            {
                for (int i = 0; i < 1000; i++)
                {
                    app.First.SendMoreFrame("win-desktop").SendFrame("which_desktop");
                    app.Second.SendMoreFrame("win-desktop").SendFrame("which_desktop");
                }
                return zmq.HasExited;
            }, 4);
            Assert.False(zmq.HasExited);
            Assert.Contains("Sending msg 2 : Desktopn -> Default", Programs.Text(output));
            // the subscribers may still answer their backlog and the monitor make its check, each with a desktop open
            Assert.True(Programs.WaitFor(() => OpenDesktops() <= before + 1, 10));
        }

        [Fact]
        public void KeepsRunningWhenItsInputCloses()
        {
            subscriber.Subscribe("win-desktop");
            // End of input must not count as the -q command.
            zmq.StandardInput.Close();
            // Two switch messages show it still publishes after the close.
            Assert.True(Receive("win-desktop", "switch"));
            Assert.True(Receive("win-desktop", "switch"));
            Assert.False(zmq.HasExited);
        }

        [Fact]
        public void StartsRdpWhenRdpTxtAppears()
        {
            // An empty subscription receives every topic.
            subscriber.Subscribe("");
            // Waits for a first message, so the subscription is live before rdp.txt appears.
            Receive("win-desktop", "switch");
            File.WriteAllText(Path.Combine(dir, "rdp.txt"), "start-rdp");
            Assert.True(Receive("start-rdp", "{\"action\": \"start-rdp\"}"));
            Assert.True(Programs.WaitFor(() => !File.Exists(Path.Combine(dir, "rdp.txt")), 2));
        }

        [Fact]
        public void StartRdpCarriesItsOwnTopicFrame()
        {
            subscriber.Subscribe("start-rdp");
            Programs.WaitFor(() => File.Exists(Path.Combine(dir, "WinLogonInfo.txt")), 5);
            File.WriteAllText(Path.Combine(dir, "rdp.txt"), "start-rdp");
            string topic;
            Assert.True(subscriber.TryReceiveFrameString(TimeSpan.FromSeconds(6), out topic));
            Assert.Equal("start-rdp", topic);
        }

        [Fact]
        public void QuitsOnDashQAndKeepsItsLogs()
        {
            File.WriteAllText(Path.Combine(dir, "rdp.txt"), "start-rdp");
            // Read from messages.txt, so no subscriber is needed.
            Assert.True(Programs.WaitFor(() => Programs.Read(Path.Combine(dir, "messages.txt")).Contains("=> Topic : start-rdp"), 6));
            Assert.False(zmq.HasExited);
            zmq.StandardInput.WriteLine("-q");
            Assert.True(zmq.WaitForExit(5000));
            Assert.Contains("WinLogon Desktop Id", Programs.Read(Path.Combine(dir, "WinLogonInfo.txt")));
        }
    }
}
