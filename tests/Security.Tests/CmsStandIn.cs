/*
 * The card management service stand-in (stubs/CmsServer, CmsServer.exe in the test bin) started for a
 * test on a free loopback port, with the PUK file of the SoftHSM cards: the launch URLs and base URLs
 * it prints at start, the lines it prints after them (Expect), and its standard input (Send).
 * Release undoes CardMgmtManager.Initialize so that the next test may initialize it again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CardMgmt;
using CommunityToolkit.Mvvm.Messaging;
using Tokens;

namespace Security.Tests
{
    public sealed class CmsStandIn : IDisposable
    {
        private readonly Process server;
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();

        public CmsStandIn(string mode = "card_admin", params string[] refusedCredentialIds)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CmsServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} {mode} \"{SoftHsmCard.PukFile}\" {string.Join(" ", refusedCredentialIds)}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            server.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            server.BeginOutputReadLine();

            CardMgmtLaunchUrl = Expect("siths://cardmgmt");
            UnblockLaunchUrl = Expect("siths://unblock");
            Expect("authentication service");
            AuthenticationServiceUrl = $"http://127.0.0.1:{port}/auth/";
            CardMgmtServiceUrl = $"http://127.0.0.1:{port}/cms/";
        }

        public string CardMgmtLaunchUrl { get; }

        public string UnblockLaunchUrl { get; }

        public string AuthenticationServiceUrl { get; }

        public string CardMgmtServiceUrl { get; }

        public void Send(string line) => server.StandardInput.WriteLine(line);

        /// <summary>The next line of the stand-in's output that starts with the prefix and holds the text.</summary>
        public string Expect(string prefix, string text = "")
        {
            var deadline = DateTime.Now.AddSeconds(60);
            var skipped = new StringBuilder();
            while (output.TryTake(out string line, (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (line.StartsWith(prefix) && line.Contains(text)) { return line; }
                skipped.AppendLine(line);
            }
            throw new Xunit.Sdk.XunitException($"the stand-in printed no {prefix} {text}, but:\n{skipped}");
        }

        public void Dispose()
        {
            server.StandardInput.Close();
            if (!server.WaitForExit(10000)) { server.Kill(); }
        }

        /// <summary>Disconnects CardMgmtManager and removes what its Initialize registered.</summary>
        public static void Release(ICardMgmtManager manager)
        {
            manager.Disconnect();
            TokenManager.Instance.TokensChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), manager, "TokensChanged");
            WeakReferenceMessenger.Default.UnregisterAll(typeof(CardMgmtManager).GetField("messageProcessor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager));
            WeakReferenceMessenger.Default.UnregisterAll(manager);
        }
    }
}
