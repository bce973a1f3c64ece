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
            MailManager.SendMail(new List<string> { "a@shop.example", "b@shop.example", "a@shop.example" }, "Invoice 7", "<p>Hi</p>");
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (Directory.GetFiles(outbox, "*.eml").Length == 0 && DateTime.UtcNow < deadline) await Task.Delay(50);

            var text = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(outbox, "*.eml")));
            Assert.Contains("From: noreply@shop.example", text);
            Assert.Contains("To: a@shop.example, b@shop.example\n", text);
            Assert.Contains("Subject: Invoice 7", text);
            Assert.Contains("<p>Hi</p>", text);
        }
        finally
        {
            Environment.SetEnvironmentVariable("Mandrill-Outbox", null);
        }
    }

    [Fact]
    public void AnEmptyApiKeyIsRefused()
    {
        TestSetup.WithEnvironment("Mandrill-ApiKey", null, () =>
        {
            var error = Assert.Throws<InvalidOperationException>(() => TestSetup.CallInFreshLibrary("LanriNia.Helpers.MailManager", "GetMailApi"));
            Assert.Equal("Mandrill API key is empty.", error.Message);
        });
    }
}
