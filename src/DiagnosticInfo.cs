/*
 * Maps a network device's queue name and current status to a diagnostic file path, using a
 * Diagnostics table that the same class fills. UpdateKnownDiagnostics empties the table, scans
 * each subfolder of the Diagnostics folder under the registry RootPath for ss_diag.xml, and
 * inserts one row per reason and file pair through AddDiagnosticByTfm. GetDiagnosticPath joins
 * NetworkDevices on the queue name and tries ever broader matches, in which '*' in a row stands
 * for any value. Every database method needs Construct to have stored the connection string first.
 */
using System;
using System.EnterpriseServices;
using System.Diagnostics;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;

namespace WelmeRen
{
	/// <summary>
	/// COM+ hands the configured construction string, or the default below, to Construct, and that
	/// string becomes the connection string for every query.
	/// </summary>
	[JustInTimeActivation(true)]
	[Guid("6910A12C-B40D-3043-BD84-2DD4E4BF0E70")]
	[ClassInterface(ClassInterfaceType.None)]
	[EventTrackingEnabled(true)]
	[ObjectPooling(10,100)]
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	[ComponentAccessControl(true)]
	[ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60")]
	public class DiagnosticInfo : ServicedComponent, IDiagnosticInfo
	{
		#region Private variables

		/// <summary>
		/// Set only by Construct; each method that touches the database throws
		/// InvalidOperationException while it is false.
		/// </summary>
		private bool m_bConstructed = false;
		private string	m_sConnectString;

		#endregion Private variables

		#region Public methods

		public DiagnosticInfo()
		{
		}

		#region Component overrides

		protected override void Construct(string s)
		{
			m_sConnectString = s;
			m_bConstructed = true;
		}


		#endregion Component overrides

		#region Diagnostic methods

		/// <summary>
		/// Runs up to eight queries in order and returns the first non-null DiagnosticFile, or null
		/// if none matches. The first four require the device's Status to begin with the row's
		/// ReasonText and widen model, family and type to '*' in turn. The last four repeat that
		/// widening for rows whose ReasonText is '*'. For example, Status "Paper out, tray 2"
		/// matches ReasonText "Paper out", because LEFT(Status, 9) equals it.
		/// </summary>
		[AutoComplete()]
		public string GetDiagnosticPath(string concatenatedQueueName)
		{
			string retVal;
			if (!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			using (SqlConnection conn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] aySQLParams = new SqlParameter[1]; 
				aySQLParams[0] = new SqlParameter("@qName", concatenatedQueueName); 

				// ExecuteScalar returns the first column of the first row, so when several rows
				// match at one tier, which file wins depends on the row order the server returns.
				retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
					"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
					"WHERE n.QueueName = @qName " +
					"AND n.UidType = d.UidType AND n.UidFamily = d.UidFamily AND n.UidModel = d.UidModel " +
					"AND LEFT(n.Status, LEN(d.ReasonText)) = d.ReasonText", aySQLParams);
				if (retVal == null)
				{
					//If we didn't find a match, try a * model.
					retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
						"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
						"WHERE n.QueueName = @qName " +
						"AND n.UidType = d.UidType AND n.UidFamily = d.UidFamily AND d.UidModel = '*' " +
						"AND LEFT(n.Status, LEN(d.ReasonText)) = d.ReasonText", aySQLParams);
					if (retVal == null)
					{
						//If we still didn't find anything, search family matches.
						retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
							"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
							"WHERE n.QueueName = @qName " +
							"AND n.UidType = d.UidType AND d.UidFamily = '*' AND d.UidModel = '*' " +
							"AND LEFT(n.Status, LEN(d.ReasonText)) = d.ReasonText", aySQLParams);
						// This tier no longer compares the device's type with the row, so any
						// all-'*' row with a matching reason prefix qualifies.
						if (retVal == null)
						{
							//If we didn't find a match, try a * type.
							retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
								"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
								"WHERE n.QueueName = @qName " +
								"AND d.UidType = '*' AND d.UidFamily = '*' AND d.UidModel = '*' " +
								"AND LEFT(n.Status, LEN(d.ReasonText)) = d.ReasonText", aySQLParams);
							if (retVal == null)
							{
								//If we still didn't find anything, search matches, but ignore the search reason.
								retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
									"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
									"WHERE n.QueueName = @qName " +
									"AND n.UidType = d.UidType AND n.UidFamily = d.UidFamily AND n.UidModel = d.UidModel " +
									"AND d.ReasonText = '*'", aySQLParams);
								if (retVal == null)
								{
									//If we didn't find a match, try a * model, ignoring the search reason.
									retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
										"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
										"WHERE n.QueueName = @qName " +
										"AND n.UidType = d.UidType AND n.UidFamily = d.UidFamily AND d.UidModel = '*' " +
										"AND d.ReasonText = '*'", aySQLParams);
									if (retVal == null)
									{
										//If we still didn't find anything, search family matches, but ignore the search reason.
										retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
											"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
											"WHERE n.QueueName = @qName " +
											"AND n.UidType = d.UidType AND d.UidFamily = '*' " +
											"AND d.UidModel = '*' " +
											"AND d.ReasonText = '*'", aySQLParams);
										if (retVal == null)
										{
											//If we still didn't find anything, try * type, family and model, ignoring the search reason.
											retVal = (string) SqlHelper.ExecuteScalar(conn, CommandType.Text, 
												"SELECT d.DiagnosticFile FROM Diagnostics d, NetworkDevices n " +
												"WHERE n.QueueName = @qName " +
												"AND d.UidType = '*' AND d.UidFamily = '*' AND d.UidModel = '*' " +
												"AND d.ReasonText = '*'", aySQLParams);
										}
									}
								}
							}
						}
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Every call logs an Information entry and throws ApplicationException; none of the
		/// arguments are read.
		/// </summary>
		[AutoComplete()]
		public void AddDiagnostic(int deviceType, string reason, string diagnosticPath)
		{
			Notify.writeEntryToLog("AddDiagnostic should not be used.  Use AddDiagnosticByTFM instead.", EventLogEntryType.Information);
			throw new ApplicationException("AddDiagnostic should not be used.  Use AddDiagnosticByTFM instead.");
		}

		/// <summary>
		/// Inserts one row with no duplicate check, so loading the same definition twice leaves two
		/// rows for GetDiagnosticPath to choose between. Passing '*' for type, family, model or
		/// reason creates the wildcard rows that GetDiagnosticPath's later tiers look for.
		/// </summary>
		[AutoComplete()]
		public void AddDiagnosticByTfm(string type, string family, string model, string reason, string diagnosticPath)
		{
			// The not-constructed check sits inside the try, so that failure is also logged before
			// it propagates.
			try
			{
				if (!m_bConstructed)
				{
					throw new InvalidOperationException("Object not constructed");
				}
				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] aySQLParams = new SqlParameter[5]; 
					aySQLParams[0] = new SqlParameter("@type", type); 
					aySQLParams[1] = new SqlParameter("@family", family); 
					aySQLParams[2] = new SqlParameter("@model", model); 
					aySQLParams[3] = new SqlParameter("@reason", reason); 
					aySQLParams[4] = new SqlParameter("@diag", diagnosticPath); 

					// Insert the diagnostic record.
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO Diagnostics (UidType, UidFamily, UidModel, ReasonText, DiagnosticFile) " +
						"values (@type, @family, @model, @reason, @diag)", aySQLParams);
				}
			}
			catch(Exception e)
			{
				Notify.writeEntryToLog(e.GetType() + " while adding a diagnostic entry.\n" + e.ToString(), EventLogEntryType.Error);
				throw;
			}
		}

		/// <summary>
		/// Rebuilds the whole table. The delete runs before any file is read, so a folder whose
		/// file fails part way contributes only the rows inserted before the failure, and a folder
		/// without ss_diag.xml contributes nothing and is not logged.
		/// </summary>
		[AutoComplete()]
		public void UpdateKnownDiagnostics()
		{
			if (!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}

			// OpenSubKey returns null when the key is missing, so reading RootPath then throws
			// into the outer handler before anything is deleted. RootPath needs a trailing
			// backslash: C:\Store\ leads to C:\Store\Diagnostics, but C:\Store leads to
			// C:\StoreDiagnostics.
			try
			{
				//Open the registry key for Software Store.
				RegistryKey subKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SOFTWARE_STORE, false);

				//Get RootPath
				string rootPath = (string)subKey.GetValue("RootPath");
				subKey.Close();

				//Clear all old diagnostics
				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// Delete them!
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "DELETE FROM Diagnostics");
				}

				//Compose the Diagnostics directory
				string DiagnosticsDir = rootPath + "Diagnostics";

				//If the diagnostics directory exists
				if (System.IO.Directory.Exists(DiagnosticsDir))
				{
					//Look for subdirectories of the diagnostics folder
					string[] subDirs = System.IO.Directory.GetDirectories(DiagnosticsDir);

					//For each directory in Diagnostics folder...
					foreach (string dir in subDirs)
					{
						// Each folder has its own handler, so a malformed file is logged and the
						// scan moves on to the next folder.
						try
						{
							//Continue with diagnostics code, but first make sure that ss_diag.xml exists.
							if (File.Exists(dir + "\\ss_diag.xml"))
							{
								XmlDocument xmlDoc = new XmlDocument();
								// With no resolver, DTDs and external entities referenced by the
								// file are not fetched while it loads.
								xmlDoc.XmlResolver = null;
								//Load the file.
								xmlDoc.Load(dir + "\\ss_diag.xml");
								XmlElement root = xmlDoc.DocumentElement;
								if (root != null && root.Name == "Diagnostics")
								{
									XmlNodeList sList = root.GetElementsByTagName("Diagnostic");  
									foreach (XmlNode sNode in sList)  
									{
										string type = null;
										string family = null;
										string model = null;
										string reason = null;
										string file = null;
										
										//Parse out the TFM for the diagnostic.
										XmlAttribute att;
										att = (XmlAttribute) sNode.Attributes.GetNamedItem("Type");
										if(att != null)
										{
											type = att.Value;
										}
										att = (XmlAttribute) sNode.Attributes.GetNamedItem("Family");
										if(att != null)
										{
											family = att.Value;
										}
										att = (XmlAttribute) sNode.Attributes.GetNamedItem("Model");
										if(att != null)
										{
											model = att.Value;
										}

										// All three attributes are required; a Diagnostic element
										// missing any of them is skipped without a log entry.
										if (type != null && family != null && model != null)
										{
											//Parse out the reason/diagnostic pairs.
											XmlNodeList card = sNode.ChildNodes;
											foreach (XmlNode node in card)
											{
												if (node.Name == "SupportedReason")
												{
													// Reset for each SupportedReason so that a missing
													// Reason or File is not carried over from the
													// previous sibling.
													reason = null;
													file = null;
													//Reason definition.  We just need the reason,
													//filepath, and TFM.
													XmlDocument innerDoc = new XmlDocument();
													// Loading the element into its own document makes
													// "//Reason" and "//File" search only inside this
													// SupportedReason rather than the whole file; each
													// takes the text of its first match.
													innerDoc.LoadXml(node.OuterXml);
													XmlNode tmpNode;
													tmpNode = innerDoc.SelectSingleNode("//Reason");
													if (tmpNode != null)
													{
														reason = tmpNode.InnerText;
													}
													tmpNode = innerDoc.SelectSingleNode("//File");
													if (tmpNode != null)
													{
														file = tmpNode.InnerText;
													}

													if (reason != null && file != null)
													{
														// Add to DB
														string relativePath = rootPath + "Diagnostics\\";
														// As long as the file value has no back-slashes in it, make it
														// relative to the Diagnostics folder, otherwise treat it as an
														// absolute file name (a valid format, as it was in SS 6.30 and earlier).
														if (file.IndexOf("\\") < 0)
															if (file.Trim() != "")
																file = relativePath + file;
														// With RootPath C:\S\, a File of a.htm is stored as
														// C:\S\Diagnostics\a.htm, D:\x\a.htm is stored as
														// given, and a blank File is stored unchanged. Each
														// insert opens its own connection.
														AddDiagnosticByTfm(type, family, model, reason, file);
													}
												}
											}
										}

									}
								}
								else
								{
									Notify.writeEntryToLog("XML file does not meet the specifications for a diagnostics XML file: " + dir + "\\ss_diag.xml", EventLogEntryType.Warning);
								}
							}
						}
						catch(Exception e)
						{
							Notify.writeEntryToLog("Exception looking for diagnostic definitions in " + dir + ": " + e.ToString() + "\n" + e.Message, EventLogEntryType.Error);
						}
					}
				}
			}
			catch(Exception e)
			{
				// Reached by failures outside the per-folder handlers, such as the registry read,
				// the delete or the directory listing; these are logged and rethrown.
				Notify.writeEntryToLog("Exception in UpdateKnownDiagnostics: " + e.ToString() + "\n" + e.Message, EventLogEntryType.Error);
				throw;
			}
		}

		#endregion Diagnostic methods

		#region Private constants

		private const string REGISTRY_KEY_SERVER = @"Software\Intermec\SmartSystem\Server";
		/// <summary>
		/// Opened read-only under HKEY_LOCAL_MACHINE to read RootPath.
		/// </summary>
		private const string REGISTRY_KEY_SOFTWARE_STORE = @"Software\Intermec\SmartSystem\Server\Software Store";

		#endregion Private constants

		#endregion Public methods
	}
}
