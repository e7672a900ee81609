/*
 * Sends mail through SimpleMailer to an in-process SMTP server on a free loopback port and checks
 * what arrives, and checks the address pattern on its own. The store records one entry per
 * envelope recipient, so the number of entries is the number of deliveries.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SELLERO;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace SELLERO.Tests
{
    public class MailTests
    {
        /// <summary>Keeps every message the test SMTP server receives: envelope sender, recipient, raw text.</summary>
        class KeepingStore : MessageStore
        {
            public readonly ConcurrentQueue<(string From, string To, string Text)> Messages = new ConcurrentQueue<(string, string, string)>();

            /// <summary>
            /// Called once per accepted message; it decodes the raw message as UTF-8 and answers
            /// OK, so the sender sees success.
            /// </summary>
            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                foreach (var to in transaction.To)
                    Messages.Enqueue((transaction.From.AsAddress(), to.AsAddress(), Encoding.UTF8.GetString(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        /// <summary>
        /// Port 0 lets the system choose a free port; the listener is stopped so that the caller
        /// can bind that port.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times at 50 ms, about five seconds, and returns even if the
            // condition never holds, leaving the assert after it to fail.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
        }

        [Fact]
        public async Task SendDeliversOneMessagePerGoodAddress()
        {
            int port = FreePort();
            KeepingStore store = new KeepingStore();
            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(builder => builder.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
                .Build();
            SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(store);
            SmtpServer.SmtpServer server = new SmtpServer.SmtpServer(options, services);
            using CancellationTokenSource stop = new CancellationTokenSource();
            Task running = server.StartAsync(stop.Token);

            SimpleMailer mailer = new SimpleMailer("127.0.0.1", port, "user", "secret", "monitor@example.net");
            // The middle entry is not an address, so the test expects two deliveries and no
            // exception.
            mailer.Send("a@example.com, not-an-address, b@example.org", "Unit 7 alert", "Ошибки: нет 220 В", false);

            Assert.Equal(2, store.Messages.Count);
            Assert.Equal(new[] { "a@example.com", "b@example.org" }, store.Messages.Select(m => m.To).OrderBy(t => t));
            foreach (var message in store.Messages)
            {
                Assert.Equal("monitor@example.net", message.From);
                Assert.Contains("Subject: Unit 7 alert", message.Text);
                // The body starts after the first blank line; the test expects it to be base64 of
                // the UTF-8 text, which keeps the Cyrillic characters intact.
                string body = message.Text.Substring(message.Text.IndexOf("\r\n\r\n") + 4);
                Assert.Equal("Ошибки: нет 220 В", Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim())));
                Assert.Contains("From: \"SELLERO Monitor\" <monitor@example.net>", message.Text);
            }

            // Asynchronous sending returns at once; the message follows.
            mailer.Send("c@example.com", "Async", "Later", true);
            WaitFor(() => store.Messages.Count == 3);
            Assert.Equal(3, store.Messages.Count);

            stop.Cancel();
            await running;
        }

        [Fact]
        public void IsEmailCorrectFollowsItsPattern()
        {
            Assert.True(SimpleMailer.IsEmailCorrect("first.last-1@mail.example.com"));
            Assert.True(SimpleMailer.IsEmailCorrect("ops@[10.0.0.1]"));
            Assert.False(SimpleMailer.IsEmailCorrect("not-an-address"));
            // These expectations pin the pattern: a bracketed IP domain passes, while .museum and
            // a trailing space fail.
            Assert.False(SimpleMailer.IsEmailCorrect("ops@example.museum"));
            Assert.False(SimpleMailer.IsEmailCorrect("ops@example.com "));
        }
    }
}
