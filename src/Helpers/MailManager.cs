/*
 * Sends HTML mail through the Mandrill API with one lazily created client, and reads recent rows
 * from a mail activity table. The API key is read once, when the class is first used. GetMailApi
 * refuses to build a client while the key is blank. SendMail removes duplicate recipients and
 * rethrows send failures wrapped in another exception. The two query methods return the newest
 * rows up to a limit, and one of them filters by a sender pattern.
 */
using System.Data;
using Mandrill;
using Mandrill.Model;

namespace LanriNia.Helpers;

public static class MailManager
{
	private static readonly string ApiKey = VaultConnector.SecretsConnector.GetSecretValue("Mandrill-ApiKey") ?? "";
	private static readonly string DefaultSender = "noreply@shop.example";
	/// <summary>
	/// Built on the first successful GetMailApi call and reused after that.
	/// </summary>
	private static MandrillApi? MailApi;

	public static MandrillApi GetMailApi()
	{
		// Throws on every call while the key is blank or whitespace, which includes when the
		// secret lookup returned null.
		if (string.IsNullOrWhiteSpace(ApiKey))
			throw new InvalidOperationException("Mandrill API key is empty.");
		
		return MailApi ??= new MandrillApi(ApiKey);
	}
	
	public static Task SendMail(List<string> recipients, string subject, string mailbody)
    {
        return SendMail(DefaultSender, recipients, subject, mailbody);
    }
    
	/// <summary>
	/// A failed send faults the returned task with the exception wrapped below, so a caller that
	/// awaits it can catch the failure.
	/// </summary>
	public static async Task SendMail(string sender, List<string> recipients, string subject, string mailbody)
	{
		var messageObj = new MandrillMessage
		{
			FromEmail = sender,
			Subject = subject,
			Html = mailbody
		};
  
		foreach (var recipient in recipients)
		{
			// Skips addresses already added, so an address listed twice gives one To entry. The
			// comparison is exact and case-sensitive.
			if (!messageObj.To.Any(r => r.Email == recipient))
				messageObj.AddTo(recipient);
		}
		
		try
		{
			await GetMailApi().Messages.SendAsync(messageObj);
		}
		catch (Exception ex)
		{
			throw new InvalidOperationException("Failed to send email.", ex);
		}
	}
	
	/// <summary>
	/// Returns up to maxEntries rows, newest date first, with maxEntries passed to TOP as a
	/// parameter.
	/// </summary>
	public static DataTable GetMailEntries(int maxEntries = 100)
	{
		var parameters = new List<System.Data.SqlClient.SqlParameter>
		{
			new("@MaxEntries", maxEntries)
		};

		return SqlHelper.GetDataTableMsSql(@"
                    SELECT TOP (@MaxEntries) [id],
                                          [date],
                                          [email_address],
                                          [sender],
                                          [invoice],
                                          [subject],
                                          [status],
                                          [tags],
                                          [subaccount],
                                          [opens],
                                          [clicks],
                                          [bounce_detail],
                                          [message_id]
                    FROM [AlleVik].[Mandrill].[invoice_activity]
                    ORDER BY [date] DESC", ConnectionManager.GetDatahubConnection(), parameters);
	}

	/// <summary>
	/// senderFilter is used as a LIKE pattern, so % and _ act as wildcards. A plain address matches
	/// only that value, as far as the column collation allows.
	/// </summary>
	public static DataTable GetMailEntriesBySender(string senderFilter, int maxEntries = 100)
	{
		var parameters = new List<System.Data.SqlClient.SqlParameter>
		{
			new("@MaxEntries", maxEntries),
			new("@Sender", senderFilter)
		};

		return SqlHelper.GetDataTableMsSql(@"
                    SELECT TOP (@MaxEntries) [id],
                                          [date],
                                          [email_address],
                                          [sender],
                                          [invoice],
                                          [subject],
                                          [status],
                                          [tags],
                                          [subaccount],
                                          [opens],
                                          [clicks],
                                          [bounce_detail],
                                          [message_id]
                    FROM [AlleVik].[Mandrill].[invoice_activity]
                    WHERE [sender] LIKE @Sender
                    ORDER BY [date] DESC", ConnectionManager.GetDatahubConnection(), parameters);
	}
}
