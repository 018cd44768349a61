/*
 * The example of the CardMgmt library: the desktop program's part of card management, without its
 * screens, through the program's own non-WPF classes. Given the launch URL that the card management
 * service printed (siths://cardmgmt?url=...&challenge=..., e.g. from stubs/CmsServer), the PKCS#11
 * module of the cards and the PINs, it initializes the token layer and CardMgmtManager, answers the
 * requests that the libraries send to the UI as the program does (TokenService), logs in with the PIN
 * given where the program shows its login screen, runs the cardmgmt launch URL (PIN1 login, the
 * challenge signed with the PIN1 certificate's key, Connect), and stays connected until the service
 * closes the connection (CloseReq) or standard input ends. At start it prints the cards with the key
 * ids of their certificates, for the requests typed into the service (e.g. GenCsrReq).
 *
 * Usage: mono CardMgmtExample.exe <siths://cardmgmt?...> <PKCS#11 module> <PIN1> [PIN2]
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AuthenticationClient;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using AuthenticationClient.ViewModels;
using CardMgmt;
using CardMgmt.Models.Messages.Internal;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Tokens;
using Tokens.Models;

namespace CardMgmtExample
{
    public static class Program
    {
        /// <summary>
        /// The PIN login of the program's screens (AuthenticationBaseViewModel touches no WPF type).
        /// </summary>
        private class PinLogin : AuthenticationBaseViewModel { }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: CardMgmtExample.exe <siths://cardmgmt?...> <PKCS#11 module> <PIN1> [PIN2]");
                Environment.Exit(2);
            }
            var url = new SithsUrl(args[0]);
            string[] pins = { args[2], args.Length > 3 ? args[3] : null };

            TokenManager.Instance.Initialize(args[1]);
            var tokenService = new TokenService();
            TokenInfo activeToken = tokenService.GetActiveToken(true);
            foreach (TokenInfo tokenInfo in tokenService.Tokens)
            {
                Console.WriteLine($"card {tokenInfo.TokenSerialNumber} ({tokenInfo.PersonDisplayName}){(tokenInfo == activeToken ? ", active" : "")}");
                foreach (PinType pinType in tokenInfo.Token.GetSupportedPINTypes())
                {
                    foreach (var certificate in tokenInfo.Token.GetCertificates(pinType))
                    {
                        Console.WriteLine($"  {pinType} keyId {CertUtils.GenerateKeyId(certificate)} ({certificate.Subject})");
                    }
                }
            }

            // The requests that need no screen are answered as the program answers them; the PIN login
            // takes the PIN given instead of the login screen and, like the screen, answers later, on a
            // task of its own.
            tokenService.RegisterRequests(tokenService, null);
            WeakReferenceMessenger.Default.Register<PerformTokenLoginRequest>(tokenService, (recipient, request) => Task.Run(() =>
            {
                string pin = pins[request.PinType == PinType.PIN1 ? 0 : 1];
                string error = pin == null ? $"no {request.PinType} given" : new PinLogin().Login(request.Token, request.PinType, StringUtils.ToSecureString(pin));
                Console.WriteLine($"login {request.PinType}: {error ?? "ok"}");
                if (error == null)
                {
                    request.SuccessCallback?.Invoke();
                }
                else
                {
                    request.ErrorCallback?.Invoke(error);
                }
            }));
            tokenService.InitializeCardMgmt(ApplicationManager.LocalSettings, error => Console.WriteLine($"card management error: {error.Message}"));

            var failed = new ManualResetEventSlim();
            tokenService.ConnectCardMgmt(url, error =>
            {
                Console.WriteLine($"cannot connect: {error}");
                failed.Set();
            });
            SpinWait.SpinUntil(() => CardMgmtManager.Instance.IsConnected() || failed.IsSet, 60000);
            var input = new Thread(() =>
            {
                while (Console.ReadLine() != null) { }
                CardMgmtManager.Instance.Disconnect();
            }) { IsBackground = true };
            input.Start();
            while (CardMgmtManager.Instance.IsConnected())
            {
                Thread.Sleep(500);
            }
            Console.WriteLine("disconnected");
            GC.KeepAlive(tokenService);
            Environment.Exit(0);
        }
    }
}
