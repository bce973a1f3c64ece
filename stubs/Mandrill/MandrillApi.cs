// Stand-in for the Mandrill mail API client (Mandrill.net), which is not served here.
// Sending writes each message as one text file into an outbox folder: the environment variable
// Mandrill-Outbox names it, "mandrill-outbox" under the working folder when unset.
using Mandrill.Model;

namespace Mandrill
{
    public class MandrillApi
    {
        public MandrillApi(string apiKey)
        {
        }

        public MandrillMessagesApi Messages { get; } = new();
    }

    public class MandrillMessagesApi
    {
        public async Task SendAsync(MandrillMessage message)
        {
            var outbox = Environment.GetEnvironmentVariable("Mandrill-Outbox") ?? "mandrill-outbox";
            Directory.CreateDirectory(outbox);
            var text = $"From: {message.FromEmail}\nTo: {string.Join(", ", message.To.Select(r => r.Email))}\n" +
                       $"Subject: {message.Subject}\n\n{message.Html}\n";
            // Written under a temporary name first, so a reader of the outbox sees only whole messages.
            var path = Path.Combine(outbox, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
            await File.WriteAllTextAsync(path + ".tmp", text);
            File.Move(path + ".tmp", path);
        }
    }
}

namespace Mandrill.Model
{
    public class MandrillMailAddress
    {
        public MandrillMailAddress(string email) => Email = email;
        public string Email { get; set; }
    }

    public class MandrillMessage
    {
        public string? FromEmail { get; set; }
        public string? Subject { get; set; }
        public string? Html { get; set; }
        public List<MandrillMailAddress> To { get; set; } = new();

        public void AddTo(string email) => To.Add(new MandrillMailAddress(email));
    }
}
