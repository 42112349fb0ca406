using MailKit.Net.Smtp;
using MimeKit;
using System;
using System.IO;
using System.Linq;

namespace MPULib
{
	/// <summary>
	/// Kind of a <see cref="MessageWorks"/> notification.
	/// </summary>
	public enum MessageType { Processed, NoWork, Warning, Error }

	/// <summary>
	/// Sends the .eml files of a mail pickup directory to the SMTP server that the settings name,
	/// and tells of each step through the Notification event.
	/// </summary>
	public class MessageWorks
	{
		public event EventHandler Notification;
		public MessageType NotificationType;
		public string NotificationMessage;
		public bool NotificationForced;
		public bool Paused;

		/// <summary>
		/// Sends the .eml files of dir and deletes each one sent; a file that can't be sent stays.
		/// </summary>
		public void ProcessDir(string dir)
		{
			string[] files = Directory.GetFiles(dir, "*.eml");
			if (files.Length == 0)
			{
				Notify(MessageType.NoWork, String.Format("No messages in {0}.", dir), false);
				return;
			}
			int sent = 0;
			using (SmtpClient client = new SmtpClient())
			{
				client.Connect(RegHelper.GetSettingString("SmtpServer") ?? "localhost", RegHelper.GetSettingInt("SmtpPort", 25));
				foreach (string file in files)
				{
					if (Paused)
					{
						Notify(MessageType.Warning, String.Format("Paused with {0} messages left in {1}.", files.Length - sent, dir), false);
						return;
					}
					try
					{
						MimeMessage message = MimeMessage.Load(file);
						// A pickup file written by System.Net.Mail names its envelope in X-Sender and X-Receiver lines.
						if (message.Headers.Contains("X-Sender"))
						{
							MailboxAddress sender = MailboxAddress.Parse(message.Headers["X-Sender"]);
							MailboxAddress[] recipients = message.Headers.Where(h => h.Field == "X-Receiver").Select(h => MailboxAddress.Parse(h.Value)).ToArray();
							message.Headers.RemoveAll("X-Sender");
							message.Headers.RemoveAll("X-Receiver");
							client.Send(message, sender, recipients);
						}
						else
							client.Send(message);
						File.Delete(file);
						sent++;
						Notify(MessageType.Processed, String.Format("Sent {0}.", file), false);
					}
					catch (Exception ex)
					{
						Notify(MessageType.Error, String.Format("Could not send {0}:\n{1}", file, ex.Message), false);
					}
				}
				client.Disconnect(true);
			}
			Notify(MessageType.Processed, String.Format("{0} messages sent from {1}.", sent, dir), true);
		}

		void Notify(MessageType type, string message, bool forced)
		{
			NotificationType = type;
			NotificationMessage = message;
			NotificationForced = forced;
			if (Notification != null)
				Notification(this, EventArgs.Empty);
		}
	}
}
