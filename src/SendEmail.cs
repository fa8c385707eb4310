/*
 * Holds the parts of one plain-text email on a pooled COM+ component and sends it over SMTP.
 * Callers set To, Cc, Bcc, ReturnAddress, Subject, Body and Profile, the last being the SMTP host
 * handed to SmtpClient, then call Send. The recipient setters check each address against a pattern
 * and reject the whole array on the first failure. Send joins each array into a comma-separated
 * list for MailMessage, and errors raised while sending are logged through Notify and rethrown.
 */
using System;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.EnterpriseServices;
using System.Runtime.InteropServices;

namespace WelmeRen
{
	/// <summary>
	/// Summary description for SendEmail.
	/// </summary>
	[EventTrackingEnabled(true), 
	JustInTimeActivation( true ),
	SecurityRole( "Administrator" ),
	SecurityRole( "Manager" ),
	SecurityRole( "User" ),
	ClassInterface( System.Runtime.InteropServices.ClassInterfaceType.None),
	Guid( "9E4E4E3E-A20B-3E38-B5EC-667E2898079B" ),
	ObjectPooling( 5, 10 )]
	public class SendEmail :ServicedComponent
	{
		/// <summary>
		/// Joins addresses into the comma-separated form that MailAddressCollection.Add accepts.
		/// </summary>
		private const string EMAIL_SEPARATOR = "," ;
		/// <summary>
		/// The recipient arrays: each passed the pattern check when set, and null means it was
		/// never set.
		/// </summary>
		private String[] m_sTo;
		private String[] m_sCc;
		private String[] m_sBcc;
		/// <summary>
		/// SMTP host name for SmtpClient, stored trimmed.
		/// </summary>
		private String m_sProfile;
		private String m_sSubject;
		private String m_sBody;
		private String m_sFrom;

		public SendEmail()
		{
		}

		public String[] To
		{
			get 
			{
				return m_sTo;
			}

			set 
			{
				// Every element must match IsValidEmail. An invalid one throws and leaves the
				// previous array in place, while an empty array passes because GetUpperBound
				// returns -1. A null array or a null element throws from GetUpperBound or
				// Regex.IsMatch. The caller's array itself is stored, not a copy.
				for(int i=0;i<=value.GetUpperBound(0);i++)
					if(!IsValidEmail(value[i])) throw new ApplicationException("Not valid email address");
				m_sTo =value;
			}
		}

		public String[] Cc
		{
			get 
			{
				return m_sCc;
			}

			set 
			{
				for(int i=0;i<=value.GetUpperBound(0);i++)
					if(!IsValidEmail(value[i])) throw new ApplicationException("Not valid email address");
				m_sCc =value;
			}
		}

		public String[] Bcc
		{
			get 
			{
				return m_sBcc;
			}

			set 
			{
				for(int i=0;i<=value.GetUpperBound(0);i++)
					if(!IsValidEmail(value[i])) throw new ApplicationException("Not valid email address");
				m_sBcc =value;
			}
		}


		public String Profile
		{
			get 
			{
				return m_sProfile;
			}

			set 
			{
				// Trimming comes before the empty check, so all-blank input is rejected too; a
				// null value throws NullReferenceException from Trim.
				m_sProfile = value.Trim();
				if(m_sProfile.Length==0) 
					throw new InvalidOperationException("Profile cannot be empty");
			}
		}

		public String ReturnAddress
		{
			get 
			{
				return m_sFrom;
			}

			set 
			{
				m_sFrom = value;
			}
		}

		public String Subject
		{
			get 
			{
				return m_sSubject;
			}

			set 
			{
				m_sSubject = value;
			}
		}

		public String Body
		{
			get 
			{
				return m_sBody;
			}

			set 
			{
				m_sBody = value;
			}
		}

		private bool IsValidEmail(String strIn) 
		{
			// Accepts a local part of word characters, hyphens and dots, then either dotted labels
			// or a bracketed IPv4-style prefix, ending in 2 to 4 letters or 1 to 3 digits. A final
			// label of five or more letters fails.
			return  Regex.IsMatch(strIn, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
		}
		
		private static String convertStringArrayToDelimitedString(String[] stringArray)
		{
			// Joins with commas, then drops the trailing one: {"a","b"} builds "a,b," and returns
			// "a,b". A null or empty array returns an empty string.
			String resultString=String.Empty;
			if(stringArray!=null)
			{
				foreach(String str in stringArray)
				{
					resultString+= str+EMAIL_SEPARATOR;
				}
				if(resultString.EndsWith(EMAIL_SEPARATOR))
				{
					resultString = resultString.Substring(0,resultString.Length -1);
				}
			}

			return resultString;
		}
		/// <summary>
		/// send an email through the SMTP server given in Profile
		/// </summary>
		public void Send(bool bDelete)
		{
			MailMessage mailMessage = new MailMessage();
			mailMessage.Body = this.Body;
			//use string version instead of SMO
			mailMessage.To.Add(convertStringArrayToDelimitedString(this.To));
			if(this.Cc!=null)
			{
				//use string version instead of SMO
				mailMessage.CC.Add(convertStringArrayToDelimitedString(this.Cc));
			}
			if(this.Bcc!=null)
			{
				//use string version instead of SMO
				mailMessage.Bcc.Add(convertStringArrayToDelimitedString(this.Bcc));
			}
			mailMessage.Subject = this.Subject;
			// Recipients and ReturnAddress are parsed before the try, so a null or malformed
			// address throws here without being logged.
			mailMessage.From = new MailAddress(this.ReturnAddress);
			mailMessage.IsBodyHtml = false;
			// ASCII encoding turns each non-ASCII character in the body into '?'.
			mailMessage.BodyEncoding = Encoding.ASCII;

			try
			{
				// With no Profile set, nothing is sent and Send returns without error.
				if(this.Profile != null && this.Profile != "")
				{
					using (SmtpClient smtpm = new SmtpClient(this.Profile))	// new ctor
					{
						smtpm.Send(mailMessage);
					}
				}
			}
			catch(Exception e)
			{
				// SMTP failures are written to the event log and rethrown, so the caller knows the
				// mail was not sent.
				Notify.writeEntryToLog("Exception in SendEmail: " + e + "\n" + e.StackTrace,
					System.Diagnostics.EventLogEntryType.Error);
				throw;
			}
			finally
			{
				// Disposal runs whether sending succeeded, failed or was skipped.
				mailMessage.Dispose();
			}
		}
	}
}
