/*
 * Cards for the tests of every area. One temporary SoftHSM folder per test process (removed at
 * exit); SOFTHSM2_CONF points at it before the PKCS#11 module is loaded. SoftHsmCard.Default is the
 * card "Test Card" (made on first use, which also initializes TokenManager.Instance on the card's
 * module, <folder>/libcard.so: SoftHSM2 plus PIN try counters, 3 tries). SoftHsmCard.Make() makes a
 * further card ("Test Card 2", ...), e.g. for a test that blocks a PIN, and refreshes the tokens.
 * Every card has the PINs and PUKs below; their PUKs are appended to PukFile. card.Token finds the
 * card's IToken by its serial number (the token id).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tokens;
using Tokens.Implementations;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class SoftHsmCard
    {
        public const string Pin1 = "1234", Pin2 = "5678", Puk1 = "11111111", Puk2 = "22222222";

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Process.GetCurrentProcess().Id);

        public static string PukFile => Path.Combine(Folder, "puks");

        public static string ModulePath => Path.Combine(Folder, "libcard.so");

        public static SoftHsmCard Default => defaultCard.Value;

        private static readonly Lazy<SoftHsmCard> defaultCard = new Lazy<SoftHsmCard>(() => Make("Test Card"));

        private static int cardCount = 1;

        static SoftHsmCard()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                if (Directory.Exists(Folder))
                {
                    Directory.Delete(Folder, true);
                }
            };
        }

        private SoftHsmCard(string name, string serialNumber)
        {
            Name = name;
            SerialNumber = serialNumber;
        }

        /// <summary>The card holder's name, the CN of the PIN1 certificate.</summary>
        public string Name { get; }

        public string SerialNumber { get; }

        public IToken Token => TokenManager.Instance.GetAvailableTokens().Single(token => token.GetSerialNumber() == SerialNumber);

        /// <summary>Makes a card with stubs/make-card.sh, then initializes or refreshes the token manager.</summary>
        public static SoftHsmCard Make(string name = null)
        {
            name = name ?? "Test Card " + ++cardCount;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "make-card.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            var arguments = new[] { Path.Combine(root, "stubs", "make-card.sh"), Folder, name, Pin1, Pin2, Puk1, Puk2, PukFile };
            var script = Process.Start(new ProcessStartInfo("bash", string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            string output = script.StandardOutput.ReadToEnd();
            string error = script.StandardError.ReadToEnd();
            script.WaitForExit();
            if (script.ExitCode != 0)
            {
                throw new InvalidOperationException("make-card.sh failed: " + error);
            }

            if (TokenManager.Instance.IsInitialized())
            {
                TokenManager.Instance.RefreshTokens();
            }
            else
            {
                Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Folder, "softhsm2.conf"));
                TokenManager.Instance.Initialize(ModulePath);
            }
            return new SoftHsmCard(name, output.Trim());
        }
    }
}
