/*
 * Tests MailManager's sending, which here writes each message as an .eml file into the folder
 * named by an environment variable. It also tests MailManager's refusal of an empty API key. The
 * key is read once per loaded copy of the library, so the empty-key case runs in a fresh copy.
 */
using LanriNia.Helpers;

namespace LanriNia.Tests;

public class MailTests
{
    [Fact]
    public async Task SendMailWritesOneMessageToTheOutboxWithEachRecipientOnce()
    {
        var outbox = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("Mandrill-Outbox", outbox);
        try
        {
            // The key is read once, when MailManager is first used.
            TestSetup.WithEnvironment("Mandrill-ApiKey", "test-key", () => MailManager.GetMailApi());
            // The recipient listed twice appears once in the To header, in first-seen order.
            await MailManager.SendMail(new List<string> { "a@shop.example", "b@shop.example", "a@shop.example" }, "Invoice 7", "<p>Hi</p>");

            var sent = Assert.Single(Directory.GetFiles(outbox, "*.eml"));
            var text = await File.ReadAllTextAsync(sent);
            Assert.Contains("From: noreply@shop.example", text);
            Assert.Contains("To: a@shop.example, b@shop.example\n", text);
            Assert.Contains("Subject: Invoice 7", text);
            Assert.Contains("<p>Hi</p>", text);

            // A send that fails (here the outbox is a file, not a folder) reaches the caller.
            Environment.SetEnvironmentVariable("Mandrill-Outbox", sent);
            var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => MailManager.SendMail("x@shop.example", new List<string> { "a@shop.example" }, "s", "b"));
            Assert.Equal("Failed to send email.", failed.Message);
        }
        finally
        {
            // Cleared in finally so later tests do not inherit this outbox.
            Environment.SetEnvironmentVariable("Mandrill-Outbox", null);
        }
    }

    [Fact]
    public void AnEmptyApiKeyIsRefused()
    {
        TestSetup.WithEnvironment("Mandrill-ApiKey", null, () =>
        {
            // A fresh copy of the library is needed because this process may already have read a
            // key.
            var error = Assert.Throws<InvalidOperationException>(() => TestSetup.CallInFreshLibrary("LanriNia.Helpers.MailManager", "GetMailApi"));
            Assert.Equal("Mandrill API key is empty.", error.Message);
        });
    }
}
